using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Fenbeno.Connectors.Base;
using Xunit;
using Connector = Fenbeno.Connectors.RestConnector.RestConnector;

namespace RestConnector.Tests
{
    /// <summary>
    /// The jobs, through RestConnector as the host calls it: the shipped config against the REST
    /// source stand-in, and a config of the test's own against a local source.
    /// </summary>
    public class ConnectorTests : IDisposable
    {
        private readonly List<string> authorizations = new List<string>();
        private readonly TestSource source;

        public ConnectorTests()
        {
            source = new TestSource((request, response) =>
            {
                var parts = request.Url.AbsolutePath.Trim('/').Split('/');
                if (parts[0] == "customers")
                {
                    var page = int.Parse(request.QueryString["page"] ?? "1");
                    var ids = Enumerable.Range(page * 3 - 2, 3).Where(i => i <= 7);
                    var next = page < 3 ? $"\"{request.Url.GetLeftPart(UriPartial.Path)}?page={page + 1}\"" : "null";
                    return $"{{ \"data\": [ {string.Join(", ", ids.Select(i => $"{{ \"id\": {i}, \"name\": \"c{i}\" }}"))} ], \"next\": {next} }}";
                }

                if (parts.Length == 3)
                {
                    return $"{{ \"lines\": [ {{ \"sku\": \"{parts[1]}a\" }} ] }}";
                }

                lock (authorizations)
                {
                    authorizations.Add(request.Headers["Authorization"]);
                }

                var since = request.QueryString["since"] ?? "";
                var orders = new[] { 1, 2, 3 }.Where(i => string.CompareOrdinal($"2024-0{i}", since) > 0);
                return $"{{ \"orders\": [ {string.Join(", ", orders.Select(i => $"{{ \"id\": {i}, \"updated\": \"2024-0{i}\" }}"))} ] }}";
            });
        }

        public void Dispose() => source.Dispose();

        private static ConnectionParameters Parameters(string json = "{\"AccessToken\":\"demo-token\"}", string build = null)
        {
            var parameters = new ConnectionParameters { BuildSessionId = build };
            parameters.Parameters["ParametersJson"] = json;
            return parameters;
        }

        private static ColumnSchema Column(string name, int order, SqlDbType type = SqlDbType.NVarChar) =>
            new ColumnSchema { ColumnName = name, ColumnOrder = order, DbType = type };

        /// <summary>
        /// A connector on a config of the test's own, reading the local source.
        /// </summary>
        private Connector Own(bool oauth2FileHasClient = true, string provider = null)
        {
            var oauth2 = Path.Combine(Path.GetTempPath(), $"oauth2-{Guid.NewGuid():N}.json");
            File.WriteAllText(oauth2, oauth2FileHasClient ? "{ \"ClientId\": \"id\", \"ClientSecret\": \"secret\" }" : "{}");
            var config = Path.Combine(Path.GetTempPath(), $"connector-{Guid.NewGuid():N}.json");
            File.WriteAllText(config, $@"{{ 'Settings': {{ 'Provider': '{provider ?? $"own-{Guid.NewGuid():N}"}', 'OAuth2Config': '{oauth2}', 'IsAccumulativeSupported': true, 'MaxDocs': 4, 'FetchSize': 3 }},
                'Tables': [
                  {{ 'Name': 'Customers', 'Base': '{source.Uri}', 'Path': 'customers', 'DataPath': 'data', 'PagingConfig': {{ 'NextPageURL': 'next' }} }},
                  {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'orders', 'RelatedTables': [ 'Lines' ],
                     'QueryParameters': {{ 'since': '[@accumulative]' }}, 'Headers': {{ 'Authorization': 'Bearer [@accesstoken]' }},
                     'AccumulativeSettings': {{ 'DefaultValue': '2000' }} }},
                  {{ 'Name': 'Lines', 'Public': false, 'Base': '{source.Uri}', 'Path': 'orders/[@Tables.Orders.@~Doc.id]/lines', 'DataPath': 'lines' }} ] }}");
            return new Connector(config);
        }

        private static List<object[]> Import(IConnectorDataReader connector, ConnectionParameters parameters, Query query)
        {
            var rows = new List<object[]>();
            connector.OpenQuery(parameters, query);
            while (connector.Read())
            {
                rows.Add(connector.GetValues());
            }

            connector.Close();
            return rows;
        }

        [Fact]
        public void DiscoverTablesGroupsRelatedAndLinkedChildrenUnderTheirParent()
        {
            var connector = new Connector();
            connector.OpenMetadata(Parameters());

            var tables = connector.GetAllTablesSchema(null);
            connector.Close();

            Assert.Equal(new[] { "Customers:", "OrderLines:Orders", "Orders:", "Products:", "Products_reviews:Products" },
                tables.Select(t => $"{t.TableName}:{t.SchemaName}"));
        }

        [Fact]
        public void DescribeATableAndACustomSql()
        {
            var connector = new Connector();
            connector.OpenMetadata(Parameters());

            var table = connector.GetTableSchema(null, "orders", null, false);
            var custom = connector.GetTableSchema(null, "Orders", "select total, id from Orders where customerId = 1", false);
            var missing = connector.GetTableSchema(null, "NoSuch", null, false);
            Assert.Throws<ArgumentException>(() => connector.GetTableSchema(null, " ", null, false));
            connector.Close();

            Assert.Equal(new[] { "_id:NVarChar:0", "id:Int:1", "customerId:Int:2", "total:Float:3", "updated:NVarChar:4" },
                table.Columns.Select(c => $"{c.ColumnName}:{c.DbType}:{c.ColumnOrder}"));
            Assert.Equal(new[] { "total:Float:0", "id:Int:1" }, custom.Columns.Select(c => $"{c.ColumnName}:{c.DbType}:{c.ColumnOrder}"));
            Assert.Null(missing);
        }

        [Fact]
        public void PreviewGivesTheTopRows()
        {
            var connector = new Connector();
            connector.OpenMetadata(Parameters());
            var columns = connector.GetTableSchema(null, "Customers", null, false).Columns;
            var names = new List<string>();

            using (var reader = connector.GetPreviewData(new Query { Table = "Customers", Columns = columns }, 2))
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(reader.GetOrdinal("name")));
                }
            }

            connector.Close();
            Assert.Equal(new[] { "Ada Lovelace", "Alan Turing" }, names);
        }

        [Fact]
        public void ImportReadsAPagedTableAcrossChunks()
        {
            var query = new Query { Table = "Customers", Columns = new List<ColumnSchema> { Column("name", 0), Column("id", 1, SqlDbType.Int), Column("no type", 2, SqlDbType.Variant) } };

            var rows = Import(Own(), Parameters("{}"), query);

            Assert.Equal(Enumerable.Range(1, 7).Select(i => new object[] { $"c{i}", i, DBNull.Value }), rows);
            Assert.Equal(3, source.Requests.Count(r => r.StartsWith("GET /customers")));

            // A connector of the same provider closing mid-import leaves this import's staged rows.
            var reading = Own(provider: "shared");
            reading.OpenQuery(Parameters("{}"), query);
            Assert.True(reading.Read());
            Own(provider: "shared").Close();
            Assert.True(reading.MongodbAdapter.Mongodb.CollectionExists("Customers"));
            reading.Close();
        }

        [Fact]
        public void IncrementalImportStartsAfterTheWhereColumnValue()
        {
            Query Since(ComparisonOperator comparison) => new Query
            {
                Table = "Orders", Columns = new List<ColumnSchema> { Column("id", 0, SqlDbType.Int), Column("updated", 1) },
                WhereColumn = new WhereColumn { ColumnName = "updated", Operator = comparison, ExpectedValueString = "2024-01" }
            };

            var rows = Import(Own(), Parameters("{}"), Since(ComparisonOperator.Greater));

            Assert.Equal(new[] { new object[] { 2, "2024-02" }, new object[] { 3, "2024-03" } }, rows);
            Assert.Contains("GET /orders?since=2024-01", source.Requests);
            var error = Assert.Throws<Exception>(() => Import(Own(), Parameters("{}"), Since(ComparisonOperator.Less)));
            Assert.Equal("Unsupported accumulative operator 'Less'.", error.Message);
        }

        [Fact]
        public void ABuildSessionReadsARelatedTableStagedWithItsLeadingTable()
        {
            var build = $"build-{Guid.NewGuid():N}";
            var orders = Import(Own(), Parameters("{}", build), new Query { Table = "Orders", Columns = new List<ColumnSchema> { Column("id", 0, SqlDbType.Int) } });
            var requests = source.Requests.Count;

            var connector = Own();
            var lines = Import(connector, Parameters("{}", build), new Query { Table = "Lines", Schema = "Orders", Columns = new List<ColumnSchema> { Column("sku", 0) } });

            connector.MongodbAdapter.Mongodb.DropDatabase(connector.MongodbAdapter.DbName);
            Assert.Equal(new object[] { 1, 2, 3 }, orders.Select(r => r[0]));
            Assert.Equal(new object[] { "1a", "2a", "3a" }, lines.Select(r => r[0]));
            Assert.Equal(requests, source.Requests.Count);
        }

        [Fact]
        public void ARelatedTableReadWithoutABuildSessionEndsWithItsLeadingTable()
        {
            var query = new Query { Table = "Lines", Schema = "orders", Columns = new List<ColumnSchema> { Column("sku", 0) } };

            var import = System.Threading.Tasks.Task.Run(() => Import(Own(), Parameters("{}"), query));

            Assert.True(import.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(new object[] { "1a", "2a", "3a" }, import.Result.Select(r => r[0]));
        }

        [Fact]
        public void AnAuthenticatedSourceGetsTheStoredAccessToken()
        {
            var query = new Query { Table = "Orders", Columns = new List<ColumnSchema> { Column("id", 0, SqlDbType.Int) } };

            Import(Own(), Parameters("{\"AccessToken\":\"tok-1\"}"), query);
            Import(Own(oauth2FileHasClient: false), Parameters("{\"AccessToken\":\"tok-2\",\"ClientId\":\"id\",\"ClientSecret\":\"secret\"}"), query);
            var missing = Assert.Throws<ArgumentException>(() => Import(Own(oauth2FileHasClient: false), Parameters("{\"AccessToken\":\"tok-3\"}"), query));

            Assert.Equal(new[] { "Bearer tok-1", "Bearer tok-2" }, authorizations);
            Assert.Equal("Parameter 'ClientId' is not set.", missing.Message);
        }

        [Fact]
        public void DatabaseNamesManifestAndCloseDroppingTheStagingData()
        {
            var connector = new Connector();
            connector.OpenMetadata(Parameters());
            var helper = connector.MongodbAdapter.Mongodb;
            Assert.True(helper.CollectionExists("Customers"));

            Assert.Equal(new[] { "DemoShop" }, connector.GetDatabaseNames());
            Assert.Contains("\"Name\": \"REST connector\"", connector.GetManifest());
            connector.Close();

            Assert.False(helper.CollectionExists("Customers"));
        }
    }
}

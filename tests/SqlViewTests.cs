/*
 * Stages paged orders from a local HTTP source into MongoDB through MongodbAdapter, then reads
 * them back over ODBC with the connector's reader wrappers. Each test calls Stage, which parses a
 * fresh configuration, builds the adapter, initialises the shared RestExecutionContext and fetches
 * the first chunk of Orders. The ODBC connection string then points at the adapter's database.
 * Dispose stops the source and drops that database if a test created one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.RestConnector;
using Xunit;

namespace RestConnector.Tests
{
    /// <summary>
    /// The SQL view of staged data: the connector's readers over the ODBC driver stand-in.
    /// </summary>
    public class SqlViewTests : IDisposable
    {
        /// <summary>
        /// Paths under /lines answer one fixed item. Every other path answers a page of two orders,
        /// with a next link on pages 1 and 2 and null on page 3.
        /// </summary>
        private readonly TestSource source = new TestSource((request, response) =>
        {
            var path = request.Url.AbsolutePath;
            if (path.StartsWith("/lines"))
            {
                return "{ \"data\": [ { \"sku\": \"a\" } ] }";
            }

            // A request without a page parameter counts as page 1. Each id is the page number
            // followed by 1 or 2, so page 2 yields ids 21 and 22 and the name Zoë 2.
            var page = int.Parse(request.QueryString["page"] ?? "1");
            // GetLeftPart drops the query, so the next link from page 2 is the bare path plus
            // ?page=3 rather than a growing chain of parameters.
            var next = page < 3 ? $"\"{request.Url.GetLeftPart(UriPartial.Path)}?page={page + 1}\"" : "null";
            return $@"{{ ""data"": [ {{ ""id"": {page}1, ""name"": ""Zoë {page}"", ""items"": [ {{ ""sku"": ""x"" }} ] }},
                                   {{ ""id"": {page}2, ""name"": ""n"", ""items"": [] }} ], ""next"": {next} }}";
        });

        private MongodbAdapter adapter;
        private ConfigParser parser;

        public void Dispose()
        {
            source.Dispose();
            // The null check is needed because only Stage creates an adapter; the constructor does
            // not.
            adapter?.Mongodb.DropDatabase(adapter.DbName);
        }

        private async Task Stage(string buildSessionId = null)
        {
            // Each call gets a new provider name. FetchSize 2 makes each fetch stage one page of
            // two orders. Lines is not public, and its path takes the id of the current Orders
            // document.
            parser = TestConfig.Parse($@"{{ 'Settings': {{ 'Provider': 'sql-{Guid.NewGuid():N}', 'FetchSize': 2, 'MaxDocs': 100 }}, 'Tables': [
                {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'data', 'PagingConfig': {{ 'NextPageURL': 'next' }}, 'RelatedTables': [ 'Lines' ] }},
                {{ 'Name': 'Lines', 'Public': false, 'Base': '{source.Uri}', 'Path': 'lines/[@Tables.Orders.@~Doc.id]', 'DataPath': 'data' }} ] }}");
            adapter = new MongodbAdapter(parser);
            RestExecutionContext.InitContext(parser, null, adapter, null, buildSessionId);
            // Only the first chunk is staged here; the later chunks are left to the readers.
            await adapter.FetchActionData("Orders");
        }

        private OdbcConnection Connection() => new OdbcConnection(
            $"Driver={Settings.MongodbOdbcDriver};Server=localhost;Database={adapter.DbName};Port={Settings.MongodbPort};SamplingLimit=100;DEFAULTSTRINGCOLUMNLENGTH=255;SamplingStepSize=1");

        /// <summary>
        /// Each name gets its position as column order and NVarChar as its type.
        /// </summary>
        private static List<ColumnSchema> Columns(params string[] names) =>
            names.Select((n, i) => new ColumnSchema { ColumnName = n, ColumnOrder = i, DbType = SqlDbType.NVarChar }).ToList();

        [Fact]
        public async Task ReadingContinuesChunkByChunkAfterTheLastId()
        {
            await Stage("sql-build-" + Guid.NewGuid());
            // Orders is set as the current table in the shared context before the reader is
            // created.
            RestExecutionContext.Current.CurrentTable = "Orders";
            var connection = new ConnectionWrapper(Connection(), parser);
            var ids = new List<object>();

            // Only one chunk is staged at this point, yet the assertions expect all six ids in id
            // order and exactly three order requests. The reader must therefore fetch the
            // remaining pages as it passes the last staged id.
            using (var reader = connection.CreateQueryDataReader(adapter, new Query { Table = "Orders", Columns = Columns("id", "_id") }))
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetValue(0));
                }
            }

            connection.Close();
            Assert.Equal(new object[] { 11, 12, 21, 22, 31, 32 }, ids);
            Assert.Equal(3, source.Requests.Count(r => r.StartsWith("GET /orders")));
        }

        [Fact]
        public async Task PredefinedSchemaComesFromTheMapFile()
        {
            await Stage();
            var map = Path.Combine(AppContext.BaseDirectory, "data", "schema-map.json");
            // Table schemas come from the JSON map file through a separate metadata connection,
            // while the data still comes from the staged database.
            var metadata = new OdbcConnection($"Driver={Settings.MongodbOdbcDriver};LOCALMETADATAFILE={map};Database=TablesSchema");
            var connection = new PredefinedSchemaConnectionWrapper(metadata, Connection(), parser);

            var tables = connection.GetAllTablesSchema();
            var refunds = connection.GetTableSchema("Refunds", null);
            var query = new Query { Table = "Orders", Columns = Columns("name") };
            var preview = new List<object>();
            using (var reader = connection.CreatePreviewDataReader(query, 10))
            {
                while (reader.Read())
                {
                    preview.Add(reader.GetValue(0));
                }
            }

            // Custom SQL is refused on this connection, both for previews and for schema lookups.
            Assert.Throws<Exception>(() => connection.CreatePreviewDataReader(new Query { Table = "Orders", SqlExpression = "select 1", Columns = query.Columns }, 1));
            Assert.Throws<Exception>(() => connection.GetTableSchema("Orders", "select 1"));
            connection.Close();

            // Refunds is listed from the map even though the source never serves it.
            Assert.Equal(new[] { "Orders", "Refunds", "Lines", "Orders_items" }, tables.Select(t => t.TableName));
            Assert.Equal(new[] { "_id:NVarChar", "amount:Float", "at:DateTime" }, refunds.Columns.Select(c => $"{c.ColumnName}:{c.DbType}"));
            // The preview holds just the two names of the first chunk, and the non-ASCII name
            // comes through intact.
            Assert.Equal(new object[] { "Zoë 1", "n" }, preview);
        }
    }
}

/*
 * Drives MongodbAdapter against a local HTTP source and checks what it leaves in MongoDB. The
 * tests cover chunked staging of a paged table, cleanup when one table fails, and which clean-up
 * calls drop the database. Adapter builds a configuration with a unique provider name on each call
 * and initialises the shared RestExecutionContext with it before any fetch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Fenbeno.Connectors.Base.Diagnostics;
using Fenbeno.Connectors.RestConnector;
using MongoDB.Driver;
using Xunit;

namespace RestConnector.Tests
{
    /// <summary>
    /// MongodbAdapter against the MongoDB stand-in (started by stubs/start.sh) and a local source.
    /// </summary>
    public class StagingTests : IDisposable
    {
        private readonly TestSource source = new TestSource((request, response) =>
        {
            // /broken answers 500 with a plain-text body. Any other path, including customers and
            // hidden, answers the paged orders body, which ends after page 2.
            if (request.Url.AbsolutePath == "/broken")
            {
                response.StatusCode = 500;
                return "down";
            }

            // Page 1 yields ids 11 and 12 and a link to page 2. Page 2 yields 21 and 22 and a null
            // link.
            var page = int.Parse(request.QueryString["page"] ?? "1");
            var next = page < 2 ? $"\"{request.Url.GetLeftPart(UriPartial.Path)}?page={page + 1}\"" : "null";
            return $"{{ \"data\": [ {{ \"id\": {page}1 }}, {{ \"id\": {page}2 }} ], \"next\": {next} }}";
        });

        public void Dispose() => source.Dispose();

        private MongodbAdapter Adapter(bool withBrokenTable = false)
        {
            // The Broken table has no data path and is appended to the table list only when asked
            // for.
            var broken = withBrokenTable ? $", {{ 'Name': 'Broken', 'Base': '{source.Uri}', 'Path': 'broken' }}" : "";
            var parser = TestConfig.Parse($@"{{ 'Settings': {{ 'Provider': 'staging-{Guid.NewGuid():N}', 'FetchSize': 2 }}, 'Tables': [
                {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'data', 'PagingConfig': {{ 'NextPageURL': 'next' }} }},
                {{ 'Name': 'Customers', 'Base': '{source.Uri}', 'Path': 'customers', 'DataPath': 'data' }},
                {{ 'Name': 'Hidden', 'Public': false, 'Base': '{source.Uri}', 'Path': 'hidden', 'DataPath': 'data' }}{broken} ] }}");
            var adapter = new MongodbAdapter(parser);
            RestExecutionContext.InitContext(parser, null, adapter, null, null);
            return adapter;
        }

        [Fact]
        public async Task FetchActionDataStagesOneChunkAtATime()
        {
            var adapter = Adapter();

            // The lowercase name still finds Orders. The first call returns true after staging one
            // chunk of two. The second returns false with the second page staged. A third call
            // sends no request, so the request count stays at two.
            Assert.True(await adapter.FetchActionData("orders"));
            Assert.Equal(2, adapter.Mongodb.Count("Orders"));
            Assert.False(await adapter.FetchActionData("Orders"));
            Assert.Equal(new[] { "11", "12", "21", "22" }, adapter.Mongodb.GetCollectionData("Orders").ToList().Select(d => d["id"].ToString()));
            Assert.False(await adapter.FetchActionData("Orders"));
            Assert.Equal(2, source.Requests.Count);

            // GetMaxId is expected to match the _id of the last stored document.
            var maxId = adapter.Mongodb.GetCollectionData("Orders").ToList().Last()["_id"].ToString();
            Assert.Equal(maxId, adapter.Mongodb.GetMaxId("Orders"));
            adapter.Dispose();
        }

        [Fact]
        public async Task AFailingTableDropsTheDatabaseAndRaisesItsError()
        {
            var adapter = Adapter(withBrokenTable: true);

            // When Broken fails, the error surfaces as HttpErrorException naming the table in
            // brackets, and no collection is left for Customers.
            var error = await Assert.ThrowsAsync<HttpErrorException>(() => adapter.FetchRestDataToMongoDb());

            Assert.Contains("[Broken]", error.Message);
            Assert.False(adapter.Mongodb.CollectionExists("Customers"));
        }

        [Fact]
        public async Task CleaningEmptiesTablesAndDropsTheDatabaseUnlessItIsABuildDatabase()
        {
            var adapter = Adapter();
            await adapter.FetchActionData("Customers");

            // CleanTable leaves an empty collection, while CleanAll below removes the collection
            // itself.
            adapter.CleanTable("Customers");
            Assert.Equal(0, adapter.Mongodb.Count("Customers"));

            await adapter.FetchActionData("Orders");
            adapter.CleanAll();
            Assert.False(adapter.Mongodb.CollectionExists("Orders"));

            // Once the adapter is renamed to a build database, Dispose no longer drops it. The
            // staged orders therefore survive, and the test drops the database itself.
            adapter.ResetDbName("build-1");
            Assert.Equal(MongodbAdapter.GenerateDbName("build-1"), adapter.DbName);
            // Orders left in this named database are cleared first, so the count after fetching is
            // exactly the two documents of one chunk.
            adapter.Mongodb.RemoveAll("Orders");
            await adapter.FetchActionData("Orders");
            adapter.Dispose();
            Assert.Equal(2, adapter.Mongodb.Count("Orders"));
            adapter.Mongodb.DropDatabase(adapter.DbName);
        }
    }
}

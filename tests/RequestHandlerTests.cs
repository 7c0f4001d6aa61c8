/*
 * Tests for RestRequestHandler running against local TestSource servers, which reply through a
 * callback and record each request as method plus path and query. Handler parses a config, binds
 * it to RestExecutionContext, and builds a handler for one table's action config. The handler
 * passes every document it produces to OnNewDocument, which stores them in arrival order.
 * ExecuteActionAsync takes a document limit and a cancellation token. The tests expect it to
 * return true when more pages remain after the limit is reached, and false once the source is
 * exhausted. The cases cover paging, CSV and XML replies, cancellation, status errors, retry
 * policies, shared cookies, and related and linked tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.Base.Diagnostics;
using Fenbeno.Connectors.RestConnector;
using MongoDB.Bson;
using Xunit;

namespace RestConnector.Tests
{
    public class RequestHandlerTests
    {
        /// <summary>
        /// Holds the table name and document for every document the handler emits, in order. xUnit
        /// creates a new test-class instance for each test, so this list starts empty in every
        /// test.
        /// </summary>
        private readonly List<(string Table, BsonDocument Doc)> staged = new List<(string, BsonDocument)>();

        /// <summary>
        /// A handler for the table, staging its documents (with an _id, as MongoDB gives them) here.
        /// </summary>
        private RestRequestHandler Handler(string json, string table)
        {
            var parser = TestConfig.Parse(json);
            // InitContext must come before GetActionConfig, because the action config is looked up
            // in RestExecutionContext.Current.
            RestExecutionContext.InitContext(parser, null, null, null, null);
            return new RestRequestHandler(RestExecutionContext.Current.GetActionConfig(table), false)
            {
                OnNewDocument = (name, doc) =>
                {
                    // A fresh ObjectId is set before the document is stored. The related-table
                    // test compares each child's __parent_id with its parent's _id.
                    doc["_id"] = ObjectId.GenerateNewId();
                    staged.Add((name, doc));
                    return Task.CompletedTask;
                }
            };
        }

        /// <summary>
        /// Each value is converted to a string in staging order. A document without the field makes
        /// the BsonDocument indexer throw.
        /// </summary>
        private IEnumerable<string> Values(string field) => staged.Select(s => s.Doc[field].ToString());

        [Fact]
        public async Task NextPageUrlPagingFetchesInBatchesUntilTheLinkEnds()
        {
            // The variable is declared before it is assigned so that the callback can read
            // source.Uri when it builds the next link.
            TestSource source = null;
            source = new TestSource((request, response) =>
            {
                var page = int.Parse(request.QueryString["page"] ?? "1");
                var next = page < 3 ? $"\"{source.Uri}orders?page={page + 1}\"" : "null";
                // Page n returns ids n*10+1 and n*10+2, with a next link up to page 3 and null
                // after that. For example, page 2 returns ids 21 and 22.
                return $"{{ \"data\": [ {{ \"id\": {page * 10 + 1} }}, {{ \"id\": {page * 10 + 2} }} ], \"next\": {next} }}";
            });
            using (source)
            {
                var handler = Handler($"{{ 'Tables': [ {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'data', 'PagingConfig': {{ 'NextPageURL': 'next' }} }} ] }}", "Orders");

                // With a limit of 3, page 1 gives 2 documents, which is under the limit, so page 2
                // is fetched as well. That brings the count to 4, which is at least 3, so the call
                // stops with true and the next link still pending.
                Assert.True(await handler.ExecuteActionAsync(3, CancellationToken.None));
                Assert.Equal(new[] { "11", "12", "21", "22" }, Values("id"));
                // The second call fetches page 3. Its next link is null, so the call returns false
                // and the handler reports itself closed.
                Assert.False(await handler.ExecuteActionAsync(3, CancellationToken.None));
                Assert.True(handler.IsClosed);
                Assert.Equal(new[] { "GET /orders", "GET /orders?page=2", "GET /orders?page=3" }, source.Requests);
            }
        }

        [Fact]
        public async Task KeepUrlPagingMergesThePagingConfigIntoTheAction()
        {
            using var source = new TestSource((request, response) =>
                request.QueryString["page"] == "3" ? "{ \"items\": [] }" : $"{{ \"items\": [ {{ \"p\": {request.QueryString["page"]} }} ] }}");
            // The first request uses the action's own query. Later pages merge the paging config
            // in: OverrideOptions 'Path' swaps in 'orders/more', the action's size=1 is kept, and
            // the page comes from '[@page+1]', counting up from FirstPage 1 to give 2 and then 3.
            var handler = Handler($@"{{ 'Tables': [ {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'items',
                'QueryParameters': {{ 'page': '1', 'size': '1' }},
                'PagingConfig': {{ 'KeepUrl': true, 'NextPage': 'yes', 'FirstPage': '1', 'OverrideOptions': 'Path',
                                   'Path': 'orders/more', 'QueryParameters': {{ 'page': '[@page+1]' }} }} }} ] }}", "Orders");

            // Paging ends when page 3 returns an empty items array, well before the limit of 100
            // is reached.
            Assert.False(await handler.ExecuteActionAsync(100, CancellationToken.None));

            Assert.Equal(new[] { "1", "2" }, Values("p"));
            Assert.Equal(new[] { "GET /orders?page=1&size=1", "GET /orders/more?page=2&size=1", "GET /orders/more?page=3&size=1" }, source.Requests);
        }

        [Fact]
        public async Task CsvAndXmlRepliesBecomeDocuments()
        {
            // Any path other than /csv and /xml returns CSV without a header row.
            using var source = new TestSource((request, response) => request.Url.AbsolutePath switch
            {
                "/csv" => "id,name\n1,a\n2,b",
                "/xml" => "<root><item><id>1</id></item><item><id>2</id></item></root>",
                _ => "1,a\n2,b"
            });
            // A CSV reply with a header row names fields after that row. With 'CvsHeader' set to
            // false, fields are named col0, col1 and so on. For XML, DataPath 'root.item' selects
            // the repeated elements. Every value is expected to arrive as a string.
            var json = $@"{{ 'Tables': [ {{ 'Name': 'WithHeader', 'Base': '{source.Uri}', 'Path': 'csv', 'ResponseFormat': 'Csv' }},
                {{ 'Name': 'NoHeader', 'Base': '{source.Uri}', 'Path': 'plain', 'ResponseFormat': 'Csv', 'CvsHeader': false }},
                {{ 'Name': 'Xml', 'Base': '{source.Uri}', 'Path': 'xml', 'ResponseFormat': 'Xml', 'DataPath': 'root.item' }} ] }}";

            foreach (var table in new[] { "WithHeader", "NoHeader", "Xml" })
            {
                await Handler(json, table).ExecuteActionAsync(10, CancellationToken.None);
            }

            // _id is removed before comparing, because it differs on every run.
            Assert.Equal(new[] { "{ \"id\" : \"1\", \"name\" : \"a\" }", "{ \"id\" : \"2\", \"name\" : \"b\" }",
                                 "{ \"col0\" : \"1\", \"col1\" : \"a\" }", "{ \"col0\" : \"2\", \"col1\" : \"b\" }",
                                 "{ \"id\" : \"1\" }", "{ \"id\" : \"2\" }" },
                staged.Select(s => { s.Doc.Remove("_id"); return s.Doc.ToString(); }));
        }

        [Fact]
        public async Task ASlowRequestStopsWhenItsTokenIsCancelled()
        {
            using var source = new TestSource((request, response) =>
            {
                Thread.Sleep(3000);
                return "{ \"data\": [ { \"id\": 1 } ] }";
            });
            var handler = Handler($"{{ 'Tables': [ {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'data' }} ] }}", "Orders");
            // The token cancels after 200 ms, well before the 3-second reply.
            using var cancellation = new CancellationTokenSource(200);

            var fetch = handler.ExecuteActionAsync(10, cancellation.Token);

            // The call returns an incomplete task instead of blocking until the reply arrives.
            Assert.False(fetch.IsCompleted);
            // ThrowsAnyAsync also accepts subclasses of OperationCanceledException, such as
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fetch);
            Assert.Empty(staged);
        }

        [Fact]
        public async Task AFailedStatusInTheBodyIsAnError()
        {
            // The reply has HTTP status 200, but its body reports a failure.
            using var source = new TestSource((request, response) => "{ \"status\": { \"ok\": false, \"error\": \"quota\" }, \"data\": [ { \"id\": 1 } ] }");
            var handler = Handler($@"{{ 'Tables': [ {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'data',
                'StatusConfig': {{ 'Reference': 'status', 'StatusCode': 'status.ok', 'Errors': 'status.error' }} }} ] }}", "Orders");

            // The exception message is taken from the field named in Errors, and the data in the
            // same reply is not staged.
            var error = await Assert.ThrowsAsync<HttpErrorException>(() => handler.ExecuteActionAsync(10, CancellationToken.None));

            Assert.Equal("quota", error.Message);
            Assert.Empty(staged);
        }

        /// <summary>
        /// Builds a config whose ErrorStatusConfig maps the code THROTTLED to the 'fast' retry
        /// policy. That policy allows 2 retries with no delay. The bool is lower-cased because
        /// bool.ToString gives "True" or "False", which are not JSON literals.
        /// </summary>
        private static string Throttled(string sourceUri, bool continueOnError) => $@"{{
            'Settings': {{ 'RetryPolicyConfigs': [ {{ 'Name': 'fast', 'NumberOfRetries': 2, 'Delay': 0, 'ContinueOnError': {continueOnError.ToString().ToLower()} }} ] }},
            'Tables': [ {{ 'Name': 'Orders', 'Base': '{sourceUri}', 'Path': 'orders', 'DataPath': 'data',
                'ErrorStatusConfig': {{ 'Reference': 'error', 'StatusCode': 'error.success', 'Code': 'error.code', 'Errors': 'error.message',
                                        'CodeValues': [ {{ 'CodeVal': 'THROTTLED', 'RetryConfig': 'fast' }} ] }} }} ] }}";

        private static TestSource ThrottlingSource(int failures)
        {
            // The count is incremented atomically, so it stays correct if the callback runs on
            // more than one thread.
            var calls = 0;
            return new TestSource((request, response) =>
            {
                if (Interlocked.Increment(ref calls) > failures)
                {
                    return "{ \"data\": [ { \"id\": 1 } ] }";
                }

                // The first `failures` calls get HTTP 429 and an error body whose code matches the
                // THROTTLED entry.
                response.StatusCode = 429;
                return "{ \"error\": { \"success\": false, \"code\": \"THROTTLED\", \"message\": \"slow down\" } }";
            });
        }

        [Fact]
        public async Task AThrottledRequestIsRetriedByItsPolicy()
        {
            using var source = ThrottlingSource(2);

            // Two failures and two retries mean the third attempt succeeds. That gives three
            // requests and one staged document.
            Assert.False(await Handler(Throttled(source.Uri, false), "Orders").ExecuteActionAsync(10, CancellationToken.None));

            Assert.Equal(new[] { "1" }, Values("id"));
            Assert.Equal(3, source.Requests.Count);
        }

        [Fact]
        public async Task RetriesRunOutIntoAnErrorUnlessThePolicyContinues()
        {
            using var source = ThrottlingSource(int.MaxValue);

            // The source never recovers, so the error raised once retries are exhausted carries
            // the message from the body. Requests counts every attempt made before that.
            var error = await Assert.ThrowsAsync<HttpErrorException>(() => Handler(Throttled(source.Uri, false), "Orders").ExecuteActionAsync(10, CancellationToken.None));
            Assert.Equal("slow down", error.Message);
            Assert.Equal(4, source.Requests.Count);

            // With ContinueOnError set, the same failure ends the action with false, and nothing
            // is staged.
            Assert.False(await Handler(Throttled(source.Uri, true), "Orders").ExecuteActionAsync(10, CancellationToken.None));
            Assert.Empty(staged);
        }

        [Fact]
        public async Task CookiesOfOneActionAreSentByAnother()
        {
            var cookies = new List<string>();
            using var source = new TestSource((request, response) =>
            {
                if (request.Url.AbsolutePath == "/login")
                {
                    // Only the name=value part of the cookie is expected back. The Path attribute
                    // is not sent.
                    response.AppendHeader("Set-Cookie", "sid=abc; Path=/");
                    return "{ \"ok\": true }";
                }

                cookies.Add(request.Headers["Cookie"]);
                return "[ { \"id\": 1 } ]";
            });
            // The Orders Cookies setting refers to Login, so resolving it runs the POST to Login
            // before Orders is requested.
            var handler = Handler($@"{{ 'Tables': [ {{ 'Name': 'Login', 'Public': false, 'Base': '{source.Uri}', 'Path': 'login', 'Method': 'POST' }},
                {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'Cookies': '[@Tables.Login.@~Cookies]' }} ] }}", "Orders");

            await handler.ExecuteActionAsync(10, CancellationToken.None);

            Assert.Equal(new[] { "POST /login", "GET /orders" }, source.Requests);
            Assert.Equal(new[] { "sid=abc" }, cookies);
        }

        [Fact]
        public async Task RelatedAndLinkedTablesFollowEachParentRecord()
        {
            using var source = new TestSource((request, response) =>
            {
                var parts = request.Url.AbsolutePath.Trim('/').Split('/');
                if (parts.Length == 1)
                {
                    // A one-segment path lists two orders. A three-segment path returns lines or
                    // notes, depending on its last segment.
                    return "{ \"orders\": [ { \"id\": 1 }, { \"id\": 2 } ] }";
                }

                return parts[2] == "lines"
                    ? $"{{ \"lines\": [ {{ \"sku\": \"{parts[1]}a\" }}, {{ \"sku\": \"{parts[1]}b\" }} ] }}"
                    : $"{{ \"notes\": [ {{ \"text\": \"note {parts[1]}\" }} ] }}";
            });
            // Lines is a related table. It runs after each order, with @~Doc.id taken from that
            // order. Notes is a linked table, fetched per order by putting the order's id in place
            // of {id}, and stored in the order's 'notes' field instead of being staged on its own.
            var handler = Handler($@"{{ 'Tables': [
                {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'DataPath': 'orders', 'RelatedTables': [ 'Lines' ],
                   'Transformation': {{ 'LinkedTables': [ {{ 'Name': 'notes', 'FieldId': 'id', 'LinkedTablePath': 'orders/{{id}}/notes', 'LinkedTableDataPath': 'notes' }} ] }} }},
                {{ 'Name': 'Lines', 'Public': false, 'Base': '{source.Uri}', 'Path': 'orders/[@Tables.Orders.@~Doc.id]/lines', 'DataPath': 'lines' }} ] }}", "Orders");

            Assert.False(await handler.ExecuteActionAsync(100, CancellationToken.None));

            // Each order is staged before its two lines, and the next order follows only after
            // them.
            Assert.Equal(new[] { "Orders", "Lines", "Lines", "Orders", "Lines", "Lines" }, staged.Select(s => s.Table));
            var orders = staged.Where(s => s.Table == "Orders").Select(s => s.Doc).ToList();
            Assert.Equal(new[] { "[{ \"text\" : \"note 1\" }]", "[{ \"text\" : \"note 2\" }]" }, orders.Select(o => o["notes"].ToString()));
            var lines = staged.Where(s => s.Table == "Lines").Select(s => s.Doc).ToList();
            Assert.Equal(new[] { "1a", "1b", "2a", "2b" }, lines.Select(l => l["sku"].AsString));
            // Each line carries its parent's _id in __parent_id. This works only because _id is
            // assigned when the parent is staged.
            Assert.Equal(new[] { orders[0]["_id"], orders[0]["_id"], orders[1]["_id"], orders[1]["_id"] }, lines.Select(l => l["__parent_id"]));
        }
    }
}

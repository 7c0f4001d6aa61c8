/*
 * Tests for how table settings resolve their placeholders. Each test parses a config, binds it
 * with RestExecutionContext.InitContext, and then reads table properties. Each read replaces
 * [@...] names with values from the context's parameters, settings, OAuth2 token, date, page
 * counter, other tables or recorded results, and then evaluates ${...} arithmetic. InitContext has
 * to run first, because resolution reads RestExecutionContext.Current. The last two tests cover
 * MergeConfig, which combines a child request config with its parent, and ResolveProperties, which
 * renames JSON properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Fenbeno.Connectors.Base.OAuth2;
using Fenbeno.Connectors.RestConnector;
using Fenbeno.Connectors.RestConnector.Configuration;
using Fenbeno.Connectors.RestConnector.Core;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RestConnector.Tests
{
    public class ConfigurationTests
    {
        private const string config = @"{
  'Settings': { 'Provider': 'Demo', 'TodayFormat': 'yyyyMMdd', 'Parameters': { 'uri': 'http://example.test/', 'size': '10' } },
  'Tables': [
    { 'Name': 'Orders', 'Path': 'orders/[@today+1]', 'Base': '[@Settings.Parameters.uri]',
      'Headers': { 'Authorization': 'Bearer [@accesstoken]', 'X-Since': '[@accumulative]', 'X-Key': '[@apiKey]', 'X-Size': '[@size]', 'X-None': 'a[@missing]b' },
      'QueryParameters': { 'page': '[@page+1]', 'sum': '${1+2}', 'double': '${[@size]*2}' },
      'AccumulativeSettings': { 'DefaultValue': '2020-01-01' },
      'PagingConfig': { 'FirstPage': '5', 'KeepUrl': true, 'QueryParameters': { 'page': '[@page + 2]' } } },
    { 'Name': 'Items', 'Path': '[@TABLES.orders.path]/items', 'Public': false }
  ]
}";

        [Fact]
        public void InMemoryNamesResolveOnEveryRead()
        {
            var parser = TestConfig.Parse(config);
            // The dictionary ignores key case. 'accumulative' holds one value per table, keyed by
            // the lower-case table name, and X-Since is expected to receive that value.
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "apiKey", "k1" },
                { "accumulative", new Dictionary<string, string> { { "orders", "2020-01-01" } } }
            };
            // The third argument, "token-1", is what [@accesstoken] yields in the Authorization
            // header.
            var oauth2 = new RestOAuth2Client("id", "secret", "token-1", null, default);
            RestExecutionContext.InitContext(parser, oauth2, null, parameters, null);

            var orders = parser.RestConfig.Tables[0];
            var headers = orders.Headers;
            Assert.Equal("Bearer token-1", headers["Authorization"]);
            Assert.Equal("2020-01-01", headers["X-Since"]);
            Assert.Equal("k1", headers["X-Key"]);
            Assert.Equal("10", headers["X-Size"]);
            // A name with no value resolves to an empty string, so "a[@missing]b" reads as "ab".
            Assert.Equal("ab", headers["X-None"]);
            // [@today+1] is one day after today, formatted with Settings.TodayFormat (yyyyMMdd).
            Assert.Equal($"orders/{DateTime.Today.AddDays(1):yyyyMMdd}", orders.Path);
            Assert.Equal("http://example.test/", orders.Base);
            // ConfigPath is the dotted path to the nested config, built from the table's Name and
            // not its position.
            Assert.Equal("Tables.Orders.PagingConfig", orders.PagingConfig.ConfigPath);

            var query = orders.QueryParameters;
            // ${...} is evaluated after placeholders are substituted. For example, '${[@size]*2}'
            // becomes 10*2, which gives "20".
            Assert.Equal("3", query["sum"]);
            Assert.Equal("20", query["double"]);

            // The raw value stays in place: a second read resolves again.
            Assert.Equal("[@page+1]", ((ActionConfig)((Castle.DynamicProxy.IProxyTargetAccessor)orders).DynProxyGetTarget()).QueryParameters["page"]);
            // Items resolves the path of Orders, date included, before it appends "/items".
            Assert.Equal($"orders/{DateTime.Today.AddDays(1):yyyyMMdd}/items", parser.RestConfig.Tables[1].Path);
        }

        [Fact]
        public void PageCounterStartsAtFirstPageMovesByOffsetAndResets()
        {
            var parser = TestConfig.Parse(config);
            RestExecutionContext.InitContext(parser, null, null, null, null);
            var orders = parser.RestConfig.Tables[0];

            // The counter starts at FirstPage, 5. Each read adds the offset and keeps the result,
            // so '[@page + 2]' gives 7 on the first read and 9 on the second.
            Assert.Equal("7", orders.PagingConfig.QueryParameters["page"]);
            Assert.Equal("9", orders.PagingConfig.QueryParameters["page"]);
            // The action's own counter for its paging config is the same one.
            Assert.Equal("10", orders.QueryParameters["page"]);

            // ResetPageCounter returns the counter to FirstPage, so the next read gives 5+2=7
            // again.
            RestExecutionContext.Current.ResetPageCounter(orders.PagingConfig);
            Assert.Equal("7", orders.PagingConfig.QueryParameters["page"]);
        }

        [Fact]
        public void RecordedResultsAreReferencedByPath()
        {
            // '@' reads content recorded for Orders. '#firstItem' and '#lastItem' pick the ends of
            // an array, '@~Doc' reads the current document, and a path that finds nothing resolves
            // to an empty string.
            var parser = TestConfig.Parse(@"{ 'Settings': { 'Provider': 'Demo' }, 'Tables': [
                { 'Name': 'Orders', 'Path': 'x' },
                { 'Name': 'Items', 'Path': 'first/[@Tables.Orders.@.data.#firstItem.id]/last/[@Tables.Orders.@.data.#lastItem.id]',
                  'QueryParameters': { 'total': '[@Tables.Orders.@.meta.total]', 'doc': '[@Tables.Orders.@~Doc.id]', 'all': '[@Tables.Orders.@~Doc.All]', 'none': '[@Tables.Orders.@.meta.nothing]' } } ] }");
            RestExecutionContext.InitContext(parser, null, null, null, null);
            var context = RestExecutionContext.Current;
            var content = BsonDocument.Parse("{ meta: { total: 2 }, data: [ { id: 1 }, { id: 2 } ] }");
            // The same document serves as the content, as the source of the current results, and
            // as two successive current documents.
            context.AddContentToContext("Tables.Orders", content);
            context.AddCurrentResultsToContext("Tables.Orders", content["data"]);
            context.AddCurrentDocToContext("Tables.Orders", content["data"][0].AsBsonDocument);
            // The later call replaces the current document, so 'doc' resolves to 2 and not 1.
            context.AddCurrentDocToContext("Tables.Orders", content["data"][1].AsBsonDocument);

            var items = parser.RestConfig.Tables[1];
            Assert.Equal("first/1/last/2", items.Path);
            var query = items.QueryParameters;
            Assert.Equal("2", query["total"]);
            Assert.Equal("2", query["doc"]);
            Assert.Equal("[{ \"id\" : 1 }, { \"id\" : 2 }]", query["all"]);
            Assert.Equal("", query["none"]);
        }

        [Fact]
        public void LoginActionRunsOnceWhenFirstReferenced()
        {
            // The source answers /login with a token and any other path with a one-item list.
            using var source = new TestSource((request, response) =>
                request.Url.AbsolutePath == "/login" ? "{ \"token\": \"t-42\" }" : "[ { \"id\": 1 } ]");
            var parser = TestConfig.Parse($@"{{ 'Settings': {{ 'Provider': 'Demo' }},
                'Credentials': {{ 'Auth': {{ 'Name': 'Auth', 'Base': '{source.Uri}', 'Path': 'login', 'Method': 'POST', 'ResponseFormat': 'Json' }} }},
                'Tables': [ {{ 'Name': 'Orders', 'Base': '{source.Uri}', 'Path': 'orders', 'ResponseFormat': 'Json', 'Headers': {{ 'X-Token': '[@Credentials.Auth.@.token]' }} }} ] }}");
            RestExecutionContext.InitContext(parser, null, null, null, null);

            var orders = parser.RestConfig.Tables[0];
            // The first read of X-Token runs the Auth credential action and takes 'token' from its
            // reply. The second read reuses the recorded reply.
            Assert.Equal("t-42", orders.Headers["X-Token"]);
            Assert.Equal("t-42", orders.Headers["X-Token"]);
            // Only the login request reaches the source. Reading Orders.Headers does not fetch
            // orders.
            Assert.Equal(new[] { "POST /login" }, source.Requests);
        }

        [Fact]
        public void MergeConfigTakesFlaggedFieldsFromTheChildAndMergesDictionaries()
        {
            var parent = new DefaultRequestConfig
            {
                Base = "http://parent/", Path = "p", DataPath = "data", Method = RestSharp.Method.GET, Timeout = 7,
                Headers = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } },
                QueryParameters = new Dictionary<string, string> { { "q", "1" } }
            };
            var child = new DefaultRequestConfig
            {
                Base = " ", Path = "c", DataPath = "items", Method = RestSharp.Method.POST, Timeout = 1,
                Headers = new Dictionary<string, string> { { "b", "3" } },
                QueryParameters = new Dictionary<string, string> { { "page", "2" } }
            };

            // The flags choose which fields come from the child. The assertions show that a
            // whitespace Base still falls back to the parent, that unflagged fields keep the
            // parent's values, and that Headers merge with the child's value winning whatever the
            // flags say.
            var merged = child.MergeConfig(parent, OverrideOptions.Path | OverrideOptions.Base | OverrideOptions.QueryParameters);

            Assert.Equal("http://parent/", merged.Base);
            Assert.Equal("c", merged.Path);
            Assert.Equal("data", merged.DataPath);
            Assert.Equal(RestSharp.Method.GET, merged.Method);
            Assert.Equal(7, merged.Timeout);
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "3" } }, merged.Headers);
            // QueryParameters is flagged, so the child's dictionary replaces the parent's entirely
            // and "q" is dropped.
            Assert.Equal(new Dictionary<string, string> { { "page", "2" } }, merged.QueryParameters);
            Assert.Equal(RestSharp.Method.POST, child.MergeConfig(parent, OverrideOptions.All).Method);
            // Merged with an empty parent, the child's headers come through unchanged.
            Assert.Equal(child.Headers, child.MergeConfig(new DefaultRequestConfig(), OverrideOptions.Path).Headers);
        }

        [Fact]
        public void JsonPropertyNamesLoseDollarsAndDots()
        {
            var json = JObject.Parse("{ '$id': 1, 'a.b': { '$ref.x': 2 }, 'list': [ { 'c.d': 3 }, 4 ] }");

            // ResolveProperties replaces '$' and '.' with '_' in every property name, including
            // names in nested objects and in objects inside arrays. Values are left unchanged.
            json.ResolveProperties();

            Assert.Equal("{\"_id\":1,\"a_b\":{\"_ref_x\":2},\"list\":[{\"c_d\":3},4]}", json.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}

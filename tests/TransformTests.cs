/*
 * Checks each document transformer against one fixed BSON document. The document holds a nested
 * object, an array mixing a document and a number, a date string, a millisecond long and a
 * non-date string. Every test awaits Transform on a fresh parse of that document. The last test
 * chains link and include steps in a ContainerTransformer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenbeno.Connectors.RestConnector.Configuration;
using Fenbeno.Connectors.RestConnector.Transform;
using MongoDB.Bson;
using Xunit;

namespace RestConnector.Tests
{
    public class TransformTests
    {
        private static BsonDocument Doc() => BsonDocument.Parse(
            "{ id: 1, name: 'a', address: { street: 's', city: 'c' }, lines: [ { sku: 'x', qty: 1 }, 5 ], when: '2020-01-02T03:04:05Z', ms: NumberLong(1000), bad: 'soon' }");

        [Fact]
        public async Task ExcludeRemovesDottedPathsAlsoInsideArrays()
        {
            // nothing.here does not exist and is ignored. lines.qty is removed from the document
            // inside the array, while the number 5 is kept as is.
            var result = await new ExcludedPropertiesTransformer(new List<string> { "name", "address.street", "lines.qty", "nothing.here" }).Transform(Doc());

            Assert.False(result.Contains("name"));
            Assert.Equal(new BsonDocument("city", "c"), result["address"]);
            Assert.Equal(new BsonArray { new BsonDocument("sku", "x"), 5 }, result["lines"]);
        }

        [Fact]
        public async Task IncludeKeepsOnlyListedTopLevelFields()
        {
            var result = await new IncludeOnlyPropertiesTransformer(new List<string> { "id", "address" }).Transform(Doc());

            // The names are compared in order, so only id and address remain, in document order.
            Assert.Equal(new[] { "id", "address" }, result.Names);
        }

        [Fact]
        public async Task RenameMovesNestedValuesAndDropsTheirRoot()
        {
            // address.city is lifted to a top-level city field and the whole address is dropped. A
            // missing source still creates its target, set to BsonNull.
            var result = await new PropertiesTransformer(new Dictionary<string, string> { { "address.city", "city" }, { "missing", "gone" } }).Transform(Doc());

            Assert.False(result.Contains("address"));
            Assert.Equal("c", result["city"].AsString);
            Assert.True(result["gone"].IsBsonNull);
        }

        [Fact]
        public async Task RetypeConvertsKnownPairsAndKeepsTheRest()
        {
            // when parses as a UTC date, and ms becomes 1000 milliseconds, one second after the
            // Unix epoch. The address document becomes its JSON text, while the array's text
            // carries backslash-escaped quotes and still shows qty as a number. bad cannot be
            // parsed and stays a string, and the Int32 id is left unconverted.
            var result = await new TypesTransformer(new Dictionary<string, BsonType>
            {
                { "when", BsonType.DateTime }, { "ms", BsonType.DateTime }, { "address", BsonType.String },
                { "lines.qty", BsonType.String }, { "lines", BsonType.String }, { "bad", BsonType.DateTime }, { "id", BsonType.String }
            }).Transform(Doc());

            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), result["when"].ToUniversalTime());
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), result["ms"].ToUniversalTime());
            Assert.Equal("{ \"street\" : \"s\", \"city\" : \"c\" }", result["address"].AsString);
            Assert.Equal("[{ \\\"sku\\\" : \\\"x\\\", \\\"qty\\\" : 1 }, 5]", result["lines"].AsString);
            Assert.Equal("soon", result["bad"].AsString);
            Assert.Equal(1, result["id"].AsInt32);
        }

        [Fact]
        public async Task LinkedTableReferenceIsStoredWithoutARequestAndAParentWithoutTheFieldIdIsKept()
        {
            // The reference holds inline JSON, so tags is filled without any HTTP request.
            var linked = new LinkedTable { Name = "tags", LinkedTableReference = "[ { t: 1 } ]" };
            // Doc has no noteId, so this link finds no key and the parent document is still kept.
            var unlinked = new LinkedTable { Name = "notes", FieldId = "noteId", LinkedTablePath = "notes/{noteId}", LinkedTableDataPath = "notes" };
            var container = new ContainerTransformer();
            container.AddTransformer(new LinkTableTransformer(linked, new ActionConfig { Name = "Orders", ConfigPath = "Tables.Orders" }));
            container.AddTransformer(new LinkTableTransformer(unlinked, new ActionConfig { Name = "Orders", ConfigPath = "Tables.Orders" }));
            container.AddTransformer(new IncludeOnlyPropertiesTransformer(new List<string> { "id", "tags" }));

            var result = await container.Transform(Doc());

            // The include step leaves just id and the inline tags array.
            Assert.Equal(BsonDocument.Parse("{ id: 1, tags: [ { t: 1 } ] }"), result);
        }
    }
}

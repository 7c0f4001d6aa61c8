// Stand-in for the MongoDB server: the in-memory databases and the commands run on them.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongodStandIn
{
    public sealed class Store
    {
        private const int MaxWireVersion = 17;

        // database -> collection -> documents in insertion order
        private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> databases = new Dictionary<string, Dictionary<string, List<BsonDocument>>>();

        public BsonDocument Execute(string name, string db, BsonDocument command, int connectionId)
        {
            lock (databases)
            {
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        return new BsonDocument
                        {
                            { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                            { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                            { "minWireVersion", 0 }, { "maxWireVersion", MaxWireVersion }, { "readOnly", false }
                        };
                    case "ping":
                    case "endsessions":
                        return new BsonDocument();
                    case "listcollections":
                        return ListCollections(db, command);
                    case "create":
                        Collection(db, command[name].AsString, true);
                        return new BsonDocument();
                    case "insert":
                        return Insert(db, command[name].AsString, command["documents"].AsBsonArray);
                    case "delete":
                        return Delete(db, command[name].AsString, command["deletes"].AsBsonArray);
                    case "find":
                        return Find(db, command[name].AsString, command);
                    case "aggregate":
                        return Aggregate(db, command[name].AsString, command);
                    case "dropdatabase":
                        databases.Remove(db);
                        return new BsonDocument { { "dropped", db } };
                    default:
                        throw new InvalidOperationException($"no such command: '{name}'");
                }
            }
        }

        private List<BsonDocument> Collection(string db, string name, bool create)
        {
            if (!databases.TryGetValue(db, out var collections))
            {
                if (!create)
                {
                    return null;
                }

                databases[db] = collections = new Dictionary<string, List<BsonDocument>>();
            }

            if (!collections.TryGetValue(name, out var documents) && create)
            {
                collections[name] = documents = new List<BsonDocument>();
            }

            return documents;
        }

        private BsonDocument ListCollections(string db, BsonDocument command)
        {
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var names = databases.TryGetValue(db, out var collections) ? collections.Keys.ToList() : new List<string>();
            var batch = names
                .Select(n => new BsonDocument { { "name", n }, { "type", "collection" }, { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) } })
                .Where(d => Matches(d, filter));
            return Cursor($"{db}.$cmd.listCollections", batch);
        }

        private BsonDocument Insert(string db, string name, BsonArray documents)
        {
            var collection = Collection(db, name, true);
            foreach (var document in documents.Select(d => d.AsBsonDocument))
            {
                if (!document.Contains("_id"))
                {
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }

                // A document whose _id is already in the collection is still added, whereas the
                // real server rejects the duplicate.
                collection.Add(document);
            }

            return new BsonDocument("n", documents.Count);
        }

        private BsonDocument Delete(string db, string name, BsonArray deletes)
        {
            var collection = Collection(db, name, false);
            var removed = 0;
            foreach (var delete in deletes.Select(d => d.AsBsonDocument))
            {
                if (collection == null)
                {
                    break;
                }

                // Each delete removes every match because its limit field is never read, whereas
                // the real server removes only the first match when limit is 1.
                removed += collection.RemoveAll(d => Matches(d, delete["q"].AsBsonDocument));
            }

            return new BsonDocument("n", removed);
        }

        private BsonDocument Find(string db, string name, BsonDocument command)
        {
            IEnumerable<BsonDocument> documents = Collection(db, name, false) ?? new List<BsonDocument>();
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            documents = documents.Where(d => Matches(d, filter));

            if (command.TryGetValue("sort", out var sort) && sort.AsBsonDocument.ElementCount > 0)
            {
                // Only the first sort key is used, whereas the real server breaks ties with the
                // further keys.
                var field = sort.AsBsonDocument.GetElement(0);
                documents = field.Value.ToInt32() < 0
                    ? documents.OrderByDescending(d => d.GetValue(field.Name, BsonNull.Value))
                    : documents.OrderBy(d => d.GetValue(field.Name, BsonNull.Value));
            }

            var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            if (limit > 0)
            {
                documents = documents.Take(limit);
            }

            if (command.TryGetValue("projection", out var projection))
            {
                documents = documents.Select(d => Project(d, projection.AsBsonDocument));
            }

            return Cursor($"{db}.{name}", documents.Select(d => (BsonDocument)d.DeepClone()));
        }

        /// <summary>
        /// The count pipeline: $match and a $group that sums 1.
        /// </summary>
        private BsonDocument Aggregate(string db, string name, BsonDocument command)
        {
            IEnumerable<BsonDocument> documents = Collection(db, name, false) ?? new List<BsonDocument>();
            foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
            {
                switch (stage.Name)
                {
                    case "$match":
                        documents = documents.Where(d => Matches(d, stage.Value.AsBsonDocument)).ToList();
                        break;
                    case "$group":
                        var group = stage.Value.AsBsonDocument;
                        // This $group ignores what its _id names and sets every other field to the
                        // document count, whereas the real server groups by _id and evaluates each
                        // accumulator.
                        var count = documents.Count();
                        var result = new BsonDocument("_id", group["_id"]);
                        foreach (var field in group.Elements.Where(e => e.Name != "_id"))
                        {
                            result[field.Name] = count;
                        }

                        documents = count == 0 ? new List<BsonDocument>() : new List<BsonDocument> { result };
                        break;
                    default:
                        throw new InvalidOperationException($"unsupported pipeline stage {stage.Name}");
                }
            }

            return Cursor($"{db}.{name}", documents);
        }

        /// <summary>
        /// Every answer is one whole batch, so the cursor id is 0.
        /// </summary>
        private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents)
        {
            return new BsonDocument("cursor", new BsonDocument { { "id", 0L }, { "ns", ns }, { "firstBatch", new BsonArray(documents) } });
        }

        /// <summary>
        /// Equality on every field of the filter.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            // Query operators such as $gt and dotted paths into subdocuments never match here,
            // whereas the real server supports both.
            return filter.Elements.All(e => document.TryGetValue(e.Name, out var value) && value.Equals(e.Value));
        }

        /// <summary>
        /// An inclusion projection: the listed fields, and _id unless it is excluded.
        /// </summary>
        private static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            // An exclusion projection such as {a: 0} keeps only _id here, whereas the real server
            // returns every field except a.
            return new BsonDocument(document.Elements.Where(e => projection.GetValue(e.Name, e.Name == "_id").ToBoolean()));
        }
    }
}

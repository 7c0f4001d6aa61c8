#region

using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

#endregion

namespace Fenbeno.Connectors.RestConnector
{
    /// <summary>
    /// Wraps one MongoClient and a switchable database name; every collection call resolves the
    /// database lazily, so changing the name redirects later calls without reconnecting.
    /// </summary>
    public class MongodbHelper : IDisposable
    {
        private readonly MongoClient client;

        private string databaseName;

        /// <summary>
        /// Re-evaluated on each access, so SetDbName takes effect for the next operation rather
        /// than for collections already opened.
        /// </summary>
        private IMongoDatabase Database => client.GetDatabase(databaseName);

        /// <summary>
        ///     Handles all mongo queries and data manipulations
        /// </summary>
        /// <param name="connectionString">server url</param>
        /// <param name="dbName">db name</param>
        public MongodbHelper(string connectionString, string dbName)
        {
            client = new MongoClient(connectionString);
            SetDbName(dbName);
        }

        /// <summary>
        /// Callers point the same client at a different database per connection, for example a
        /// fresh one per metadata request.
        /// </summary>
        internal void SetDbName(string dbName)
        {
            databaseName = dbName;
        }

        /// <summary>
        ///     Checks if a provided collection exists
        /// </summary>
        /// <param name="collectionName">collection name</param>
        /// <returns>bool collection existence</returns>
        public bool CollectionExists(string collectionName)
        {
            var filter = new BsonDocument("name", collectionName);
            var cursor = Database.ListCollections(new ListCollectionsOptions {Filter = filter});

            // True only when the server lists a collection with exactly this name.
            return cursor.Any();
        }

        /// <summary>
        ///     Opens a given collection, creating it if missing
        /// </summary>
        /// <param name="collectionName">collection name</param>
        /// <returns>mongo collection</returns>
        private IMongoCollection<BsonDocument> OpenCollection(string collectionName)
        {
            var filter = new BsonDocument("name", collectionName);
            var cursor = Database.ListCollections(new ListCollectionsOptions {Filter = filter});

            // Creates the collection explicitly when it is missing; the list-then-create pair is
            // not atomic, so a create that finds it made by a concurrent caller is ignored.
            if (!cursor.Any())
            {
                try
                {
                    Database.CreateCollection(collectionName);
                }
                catch (MongoCommandException e) when (e.CodeName == "NamespaceExists")
                {
                }
            }

            return Database.GetCollection<BsonDocument>(collectionName);
        }

        /// <summary>
        ///     return last saved id for a given collection using descending _id order
        /// </summary>
        /// <param name="collectionName">collection name</param>
        /// <returns></returns>
        internal string GetMaxId(string collectionName)
        {
            // Opening the collection creates it when absent, so this call never fails for a
            // missing collection and returns null for an empty one.
            var col = OpenCollection(collectionName);
            var sort = Builders<BsonDocument>.Sort.Descending("_id");
            var project = Builders<BsonDocument>.Projection.Include("_id");
            // Sorting descending on _id with a limit of one yields the largest stored id, which
            // follows insertion order only when ids grow monotonically.
            var result = col.Find(new BsonDocument()).Project(project).Sort(sort).Limit(1).ToList();
            if (result == null || result.Count == 0) return null;
            // Returned as a string whatever the BSON type of _id, so callers compare text rather
            // than typed ids.
            return result[0]["_id"].ToString();
        }


        public void InsertOne(string collectionName, BsonDocument doc)
        {
            var col = OpenCollection(collectionName);
            col.InsertOne(doc);
        }

        public Task InsertOneAsync(string collectionName, BsonDocument doc)
        {
            var col = OpenCollection(collectionName);
            return col.InsertOneAsync(doc);
        }

        /// <summary>
        ///     Removes all data from a given collection
        /// </summary>
        /// <param name="collectionName">collection name</param>
        public Task RemoveAllAsync(string collectionName)
        {
            var col = OpenCollection(collectionName);
            // An empty filter matches every document, so the collection is emptied but kept along
            // with its indexes, unlike DropCollection.
            return col.DeleteManyAsync(new BsonDocument());
        }

        public void RemoveAll(string collectionName)
        {
            var col = OpenCollection(collectionName);
            col.DeleteMany(new BsonDocument());
        }

        public void DropCollection(string collectionName)
        {
            Database.DropCollection(collectionName);
        }

        /// <summary>
        ///     return count of documnets for a given collection
        /// </summary>
        /// <returns>long count</returns>
        public long Count(string collectionName)
        {
            var col = OpenCollection(collectionName);
            return col.CountDocuments(new BsonDocument());
        }

        public Task<long> CountAsync(string collectionName)
        {
            var col = OpenCollection(collectionName);
            return col.CountDocumentsAsync(new BsonDocument());
        }

        /// <summary>
        ///     Get all data for a collection
        /// </summary>
        /// <returns>cursor</returns>
        public IAsyncCursor<BsonDocument> GetCollectionData(string collectionName)
        {
            var col = OpenCollection(collectionName);
            return col.FindSync(new BsonDocument());
        }

        /// <summary>
        /// Drops by the name passed in, not by the current databaseName.
        /// </summary>
        public void DropDatabase(string dbname)
        {
            client.DropDatabase(dbname);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no unmanaged state; the MongoClient is not disposed here.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
        }
    }
}

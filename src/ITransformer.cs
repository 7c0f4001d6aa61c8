/*
 * Declares an asynchronous step that turns one BsonDocument into another.
 */
using MongoDB.Bson;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector
{
    public interface ITransformer
    {
        Task<BsonDocument> Transform(BsonDocument token);
    }
}

/*
 * Pass-through step that returns the same document it was given, unchanged.
 */
using MongoDB.Bson;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class DefaultTransformer : ITransformer
	{
		public Task<BsonDocument> Transform(BsonDocument token)
		{
			return Task.FromResult(token);
		}
	}
}

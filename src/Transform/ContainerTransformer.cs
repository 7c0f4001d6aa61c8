/*
 * Runs transformers in the order added, passing each one's output to the next and returning the
 * last. A pass-through step always runs first, so an empty chain returns the input.
 */
using MongoDB.Bson;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class ContainerTransformer : ITransformer
	{
		private readonly IList<ITransformer> list = new List<ITransformer>();

		public ContainerTransformer()
		{
			list.Add(new DefaultTransformer());
		}

		public async Task<BsonDocument> Transform(BsonDocument token)
		{
			BsonDocument current = token;
			foreach (var transformer in list)
			{
				current = await transformer.Transform(current);
			}
			return current;
		}

		public void AddTransformer(ITransformer transformer)
		{
			list.Add(transformer);
		}
	}
}

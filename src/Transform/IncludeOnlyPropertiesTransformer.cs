/*
 * Keeps only the top-level fields whose names exactly match an entry in the list; an empty list
 * returns the input itself.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class IncludeOnlyPropertiesTransformer : ITransformer
	{
		private readonly IList<string> properties;

		public IncludeOnlyPropertiesTransformer(IList<string> includeProperties)
		{
			properties = includeProperties ?? new List<string>();
		}

		public Task<BsonDocument> Transform(BsonDocument token)
		{
			if (token == null)
			{
				throw new ArgumentNullException(nameof(token));
			}
			if (properties.Count == 0)
			{
				return Task.FromResult(token);
			}

			// Removals go to a copy while the loop enumerates the original's names, so the
			// collection being looped over never changes and the input stays intact.
			var clonedDoc = (BsonDocument)token.Clone();

			foreach (string key in token.Names)
			{
				if (!properties.Contains(key))
				{
					clonedDoc.Remove(key);
				}
			}
			return Task.FromResult(clonedDoc);

		}
	}
}

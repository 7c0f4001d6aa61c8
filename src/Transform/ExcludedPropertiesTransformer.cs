/*
 * Deletes fields named by dotted paths, changing the document in place; RemoveField walks the
 * segments recursively through nested documents and through each document element of arrays.
 */
using MongoDB.Bson;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class ExcludedPropertiesTransformer : ITransformer
	{
		private readonly IList<string> properties;

		public ExcludedPropertiesTransformer(IList<string> excludedProperties)
		{
			properties = excludedProperties ?? new List<string>();
		}

		public static BsonDocument RemoveField(List<string> names, BsonDocument token)
		{
			// The last segment removes the field itself; with zero segments nothing happens.
			if (names.Count == 1)
			{
				token.Remove(names[0]);
			}
			else if (names.Count > 1)
			{
				// A missing segment, or one holding a value that is neither document nor array,
				// leaves the document unchanged.
				if (!token.TryGetValue(names[0], out BsonValue field)) return token;
				switch (field.BsonType)
				{
					case BsonType.Document:
						var nested = RemoveField(names.Skip(1).ToList(), field.AsBsonDocument);
						token[names[0]] = nested;
						break;
					case BsonType.Array:
						var result = field.AsBsonArray
							.Select(elem => elem.BsonType == BsonType.Document ? RemoveField(names.Skip(1).ToList(), elem.AsBsonDocument) : elem);
						// Elements that are not documents, such as numbers, are kept as they are in
						// the rebuilt array.
						token[names[0]] = new BsonArray(result);
						break;
				}
			}
			return token;
		}

		public Task<BsonDocument> Transform(BsonDocument token)
		{
			if (token == null)
			{
				throw new ArgumentNullException("token");
			}
			foreach (var p in properties)
			{
				// Empty segments are dropped, so "a..b" acts as "a.b"; for example "a.b" turns
				// {a:{b:1,c:2}} into {a:{c:2}}.
				var names = p.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				RemoveField(names, token);
			}

			return Task.FromResult(token);
		}
	}
}

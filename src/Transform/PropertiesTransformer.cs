/*
 * Moves fields: each entry reads a dotted source path and stores the value under a top-level field
 * named by the entry's value.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class PropertiesTransformer : ITransformer
	{
		private readonly IDictionary<string, string> propertyMap;

		public PropertiesTransformer(IDictionary<string, string> propertyMap)
		{
			this.propertyMap = propertyMap ?? new Dictionary<string, string>();
		}

		public Task<BsonDocument> Transform(BsonDocument token)
		{
			if (token == null)
			{
				throw new ArgumentNullException(nameof(token));
			}
			if (token.BsonType != BsonType.Document) return Task.FromResult(token);
			// Lookups read this snapshot, so removals and writes made for earlier entries never
			// affect later ones; mapping a to b and b to a swaps them.
			var clonedToken = (BsonDocument)token.Clone();

			foreach (var property in propertyMap)
			{
				var key = property.Key;
				var value = property.Value;
				var originalProperty = key.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
				var rootFieldName = originalProperty[0];
				// The whole root field of the source path is dropped, so {"a.b":"x"} turns
				// {a:{b:1,c:2}} into {x:1}, losing c.
				token.Remove(rootFieldName);
				var fieldValue = GetJsonValueByPath(key, clonedToken);
				token[value] = fieldValue ?? BsonValue.Create(null);
			}

			return Task.FromResult(token);
		}

		/// <summary>
		/// Descends only through documents; a missing name or a step into a non-document, such as
		/// an array, ends the walk with BSON null.
		/// </summary>
		private static BsonValue GetJsonValueByPath(string jsonPath, BsonDocument document)
		{
			var propNames = jsonPath.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			BsonValue res = document;
			foreach (var currentProperty in propNames)
			{
				if (res.IsBsonDocument && res.AsBsonDocument.IndexOfName(currentProperty) > -1)
				{
					res = res[currentProperty];
				}
				else
				{
					return BsonValue.Create(null);
				}
			}
			return res;
		}
	}
}

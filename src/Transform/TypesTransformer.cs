/*
 * Converts selected fields to another BSON type in place. TransformField walks each dotted path
 * through nested documents and through each document element of arrays. The leaf value goes
 * through the mapper registered for the pair of its current type and the target type.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class TypesTransformer : ITransformer
	{
		private readonly IDictionary<string, BsonType> properties;
		/// <summary>
		/// Only these four source and target pairs are supported; any other pair leaves the value
		/// unchanged.
		/// </summary>
		private static readonly IDictionary<Tuple<BsonType, BsonType>, ICustomBsonTypeMapper> typeTransformMap = new Dictionary<Tuple<BsonType, BsonType>, ICustomBsonTypeMapper>
		{
			{ Tuple.Create(BsonType.String, BsonType.DateTime), new StringToDatetimeMapper() },
			{ Tuple.Create(BsonType.Int64, BsonType.DateTime), new LongToDatetimeMapper() },
			{ Tuple.Create(BsonType.Document, BsonType.String), new BsonDocumentToStringMapper() },
			{ Tuple.Create(BsonType.Array, BsonType.String), new BsonArrayToStringMapper() }
		};

		public TypesTransformer(IDictionary<string, BsonType> transformedProperties)
		{
			properties = transformedProperties ?? new Dictionary<string, BsonType>();
		}

		private static BsonValue TransformToken(BsonValue token, BsonType targetType)
		{
			var types = Tuple.Create(token.BsonType, targetType);
			// A mapper that declines, such as for an unparseable date string, also leaves the
			// original value in place.
			if (typeTransformMap.TryGetValue(types, out ICustomBsonTypeMapper mapper) && mapper.TryMapToBsonValue(token, out BsonValue newToken))
			{
				return newToken;
			}

			return token;
		}

		private BsonDocument TransformField(List<string> names, BsonType targetType, BsonDocument token)
		{
			if (names.Count == 1)
			{
				// A missing leaf field stays absent; it is not added.
				if (token.Contains(names[0]))
				{
					token[names[0]] = TransformToken(token[names[0]], targetType);
				}
			}
			else if (names.Count > 1)
			{
				// A missing segment, or a value that is neither document nor array, stops the walk
				// with no change.
				if (!token.TryGetValue(names[0], out BsonValue nestedToken)) return token;
				switch (nestedToken.BsonType)
				{
					case BsonType.Document:
						var nested = TransformField(names.Skip(1).ToList(), targetType, nestedToken.AsBsonDocument);
						token[names[0]] = nested;
						break;
					case BsonType.Array:
						// Elements that are not documents are kept as they are in the rebuilt array.
						var result = nestedToken.AsBsonArray
							.Select(elem => elem.BsonType == BsonType.Document ? TransformField(names.Skip(1).ToList(), targetType, elem.AsBsonDocument) : elem);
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

			foreach (var attr in properties)
			{
				var key = attr.Key;
				var type = attr.Value;
				// Example: "items.created" with DateTime converts the created string of every
				// document inside the items array.
				var names = key.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
				TransformField(names.ToList(), type, token);

			}

			return Task.FromResult(token);

		}
	}
}

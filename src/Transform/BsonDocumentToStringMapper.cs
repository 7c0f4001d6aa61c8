/*
 * Turns a BsonDocument into a string value of its text form; any other input reports no mapping.
 */
using MongoDB.Bson;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class BsonDocumentToStringMapper : ICustomBsonTypeMapper
	{
		public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
		{
			bsonValue = null;
			if (value is BsonDocument doc)
			{
				bsonValue = doc.ToString();
				return true;
			}

			return false;
		}
	}
}

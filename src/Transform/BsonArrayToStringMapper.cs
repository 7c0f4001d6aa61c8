/*
 * Converts a BsonArray into a BsonString of its text form, escaped with JavaScriptStringEncode;
 * any other value is left unmapped.
 */
using MongoDB.Bson;
using System.Web;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	// Required to allow storing BsonArray as string
	public class BsonArrayToStringMapper : ICustomBsonTypeMapper
	{
		public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
		{
			bsonValue = null;
			if (value is BsonArray arr)
			{
				bsonValue = new BsonString(HttpUtility.JavaScriptStringEncode(arr.ToString()));
				return true;
			}
			return false;
		}
	}
}

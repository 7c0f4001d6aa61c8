/*
 * Converts an Int64 value into a BsonDateTime, reading the number as milliseconds since the Unix
 * epoch; other types are not mapped.
 */
using MongoDB.Bson;
using System;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class LongToDatetimeMapper : ICustomBsonTypeMapper
	{
		public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
		{
			bsonValue = null;
			if (value is BsonValue dateBson && dateBson.BsonType == BsonType.Int64)
			{
				if (dateBson.IsBsonNull)
				{
					bsonValue = DateTime.MinValue;
					return true;
				}
				// For example, 1000 becomes one second after the epoch.
				bsonValue = new BsonDateTime(dateBson.AsInt64);
				return true;
			}
			return false;
		}
	}
}

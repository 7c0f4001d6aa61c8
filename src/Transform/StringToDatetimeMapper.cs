/*
 * Converts a string in the exact form yyyy-MM-ddTHH:mm:ssZ into a date, read as UTC; any other
 * string or type is not mapped.
 */
using MongoDB.Bson;
using System;
using System.Globalization;

namespace Fenbeno.Connectors.RestConnector.Transform
{
	public class StringToDatetimeMapper : ICustomBsonTypeMapper
	{
		public bool TryMapToBsonValue(object value, out BsonValue bsonValue)
		{
			bsonValue = null;
			if (value is BsonValue dateBson && dateBson.BsonType == BsonType.String)
			{
				if (dateBson.IsBsonNull)
				{
					bsonValue = DateTime.MinValue;
					return true;
				}
				// Fractional seconds or numeric offsets fail the exact match, and the caller then
				// keeps the original string.
				if (DateTime.TryParseExact(dateBson.AsString, "yyyy-MM-ddTHH:mm:ssZ", null, DateTimeStyles.AssumeUniversal, out DateTime parsedDate))
				{
					bsonValue = parsedDate;
					return true;
				}
			}
			return false;
		}
	}
}

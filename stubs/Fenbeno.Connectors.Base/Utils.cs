// Stand-in for the data-import host's SDK: parameter parsing and the HTTP error type.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.Base.Utils
{
    public static class JsonParamsExtractor
    {
        /// <summary>
        /// Reads a JSON object into a dictionary whose keys ignore case; plain values come back as
        /// their .NET values (JSON strings as string), objects and arrays as their JSON tokens.
        /// </summary>
        public static IDictionary<string, object> Deserialize(string json)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in JObject.Parse(json).Properties())
            {
                result[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            }

            return result;
        }

        public static T TryGet<T>(IDictionary<string, object> parameters, string key, T defaultValue)
        {
            if (parameters == null || !parameters.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue;
            }

            if (value is T typed)
            {
                return typed;
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}

namespace Fenbeno.Connectors.Base.Diagnostics
{
    public class HttpErrorException : Exception
    {
        public HttpErrorException(string message) : base(message)
        {
        }
    }
}

/*
 * Renames JSON properties in place so that no name starts with "$" or contains ".". Nested
 * objects, and objects held directly in arrays, are processed before their parent property is
 * renamed.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.RestConnector.Core
{
    internal static class JsonPropertyNameResolver
    {
        public static void ResolveProperties(this JObject obj)
        {
            ResolvePropertiesHelper(obj);
        }

        static bool IsValidName(string name)
        {
            return !name.StartsWith("$") && !name.Contains(".");
        }

        static string ResolveName(string name)
        {
            // Dots become underscores first, then a leading "$" becomes "_", e.g. "$a.b" becomes
            // "$a_b" and then "_a_b".
            name = name.Replace(".", "_");
            if (name.StartsWith("$"))
            {
                return $"_{name.Substring(1)}";
            }
            return name;
        }

        private static void ResolvePropertiesHelper(JObject jo)
        {
            // The properties are copied to a list because Replace changes the object's property
            // collection during the loop.
            foreach (var p in jo.Properties().ToList())
            {
                switch (p.Value.Type)
                {
                    case JTokenType.Object:
                        ResolvePropertiesHelper((JObject) p.Value);
                        break;
                    case JTokenType.Array:
                        // Only objects placed directly in the array are visited; arrays nested
                        // inside arrays are not searched.
                        foreach (var prop in p.Value)
                        {
                            if (prop.Type == JTokenType.Object)
                            {
                                ResolvePropertiesHelper((JObject) prop);
                            }
                        }

                        break;
                }

                if (!IsValidName(p.Name))
                {
                    p.Replace(new JProperty(ResolveName(p.Name), p.Value));
                }
            }
        }
    }
}

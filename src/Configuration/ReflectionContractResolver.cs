/*
 * Switches Json.NET's dynamic code generation on or off by writing the private static
 * _dynamicCodeGeneration field of its JsonTypeReflector type through reflection. It throws when no
 * loaded assembly's name starts with Newtonsoft.Json or that type is missing, and does nothing if
 * the field is absent.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    internal static class ReflectionContractResolver
    {
        private const BindingFlags bindingAttr =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static void TrySetDynamicGeneration(bool value)
        {
            var assembly =
                AppDomain.CurrentDomain.GetAssemblies()
                         .FirstOrDefault(asmbl => asmbl.FullName.StartsWith("Newtonsoft.Json"));

            if (assembly == null)
            {
                throw new Exception("Not found.");
            }

            var typeRef = assembly.GetType("Newtonsoft.Json.Serialization.JsonTypeReflector", true);

            var field = typeRef.GetField("_dynamicCodeGeneration", bindingAttr);

            field?.SetValue(null, value);
        }
    }
}

using System;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    internal static class ReflectionUtils
    {
        /// <summary>
        /// True when type is other or can be assigned to it.
        /// </summary>
        public static bool IsSubClass(Type type, Type other)
        {
            return type == other || other.IsAssignableFrom(type);
        }
    }
}

/*
 * Immutable key describing one member access: a target object, a method, an index and a key.
 * Equality and hashing use only Method, Index and Key, so instances on different targets compare
 * equal and collapse to one entry in a hash set or dictionary. Equals(object) also requires the
 * exact same runtime type.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    public class InvocInfo : IEquatable<InvocInfo>
    {
        public InvocInfo(object target, MethodInfo method, int index, string key)
        {
            Target = target;
            Method = method;
            Index = index;
            Key = key;
        }

        public bool Equals(InvocInfo other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(Method, other.Method) && Index == other.Index &&
                   string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((InvocInfo) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Method?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ Index;
                hashCode = (hashCode * 397) ^ (Key?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public object Target { get; }
        public MethodInfo Method { get; }
        /// <summary>
        /// DefaultValue is only metadata; Index is always whatever the constructor received.
        /// </summary>
        [DefaultValue(-1)] public int Index { get; }
        public string Key { get; }
    }
}

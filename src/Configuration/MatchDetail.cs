/*
 * Mutable record of one placeholder match, which ConfigInterceptor.HandleMatch fills in and passes
 * to the execution context's lookup. Value holds the whole source string, not the matched text.
 * Equality uses only Value (ignoring case), Start and Length, so the other fields never affect
 * comparisons or hashing.
 */
using System;

namespace Fenbeno.Connectors.RestConnector.Configuration
{
    [Serializable]
    public sealed class MatchDetail : IEquatable<MatchDetail>
    {
        public string Value { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string Section { get; set; }
        public string Action { get; set; }
        public string Path { get; set; }
        public string Numbers { get; set; }
        public string Expression { get; set; }
        public bool IsExecutable { get; set; }
        public bool IsInMemory { get; set; }

        #region Equals/GetHashcode
        public bool Equals(MatchDetail other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase) && Start == other.Start && Length == other.Length;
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

            return Equals((MatchDetail) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes Value with the same case-insensitive comparison that Equals uses, so
                // values differing only in case still hash alike, as equal objects must.
                var hashCode = Value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Value) : 0;
                hashCode = (hashCode*397) ^ Start;
                hashCode = (hashCode*397) ^ Length;
                return hashCode;
            }
        }

        /// <summary>
        /// Delegates to object.Equals, so two nulls are equal and a null compared with an instance
        /// is not.
        /// </summary>
        public static bool operator ==(MatchDetail left, MatchDetail right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(MatchDetail left, MatchDetail right)
        {
            return !Equals(left, right);
        }
        #endregion
    }
}

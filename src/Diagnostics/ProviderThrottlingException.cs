/*
 * Exception type with nothing of its own beyond the standard constructors: default, message,
 * message with inner exception, and the protected serialization constructor its Serializable
 * attribute needs.
 */
using System;
using System.Runtime.Serialization;

namespace Fenbeno.Connectors.RestConnector.Diagnostics
{
    [Serializable]
    public class ProviderThrottlingException : Exception
    {
        public ProviderThrottlingException() {}
        public ProviderThrottlingException(string message) : base(message) { }
        public ProviderThrottlingException(string message, Exception inner) : base(message, inner) { }
        protected ProviderThrottlingException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}

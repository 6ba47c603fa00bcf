/*
 * Exception base that keeps a message and an inner exception; the serialization constructor lets
 * instances be deserialized across AppDomain boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace Intel.DAL.Common.BaseException
{
    /// <summary>
    /// Base of the exceptions this library throws.
    /// </summary>
    [Serializable]
    public class ItpIIBaseException : Exception
    {
        public ItpIIBaseException(string message) : base(message)
        {
        }

        public ItpIIBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ItpIIBaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

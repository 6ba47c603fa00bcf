/*
 * Defines the exceptions for data stream errors: a general type that passes its message and
 * optional inner exception to its base, and a subtype whose messages always start with fixed
 * terminated-stream text.
 */
using Intel.DAL.Common.BaseException;
using System;
using System.Runtime.Serialization;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Exception for runtime errors in the data stream functionality.
    /// </summary>
    [Serializable]
    public class DataStreamException : ItpIIBaseException
    {
        public DataStreamException(string error) : base (error)
        {
        }

        public DataStreamException(string errorMessage, Exception innerException) : base(errorMessage, innerException) 
        {
        }

        /// <summary>
        /// Deserialization constructor, which lets the [Serializable] exception be rebuilt from
        /// serialized data.
        /// </summary>
        protected DataStreamException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }


    [Serializable]
    public class TerminatedDataStreamException:DataStreamException
    {
        public TerminatedDataStreamException() : base("Trying to access a terminated stream")
        {
        }

        /// <summary>
        /// The inner exception's message is put in parentheses, so ex must not be null.
        /// </summary>
        public TerminatedDataStreamException(Exception ex) : base(string.Format("Trying to access a terminated stream ({0})",ex.Message), ex)
        {
        }

        /// <summary>
        /// This string is not the message itself; it is appended on a new line after the fixed
        /// text.
        /// </summary>
        public TerminatedDataStreamException(string stack) : base(string.Format("Trying to access a terminated stream\n{0}",stack))
        {
        }

        protected TerminatedDataStreamException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

}

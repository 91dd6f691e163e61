/*
 * Exception type for a failure during start, with public constructors plus a protected
 * deserialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class StartException : Exception
    {
        protected StartException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public StartException() : base() { }

        public StartException(string message) : base(message) { }

        /// <summary>
        /// Keeps the originating exception as InnerException so it is still available for logging.
        /// </summary>
        public StartException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}

/*
 * Exception type for a connection failure; the overload that takes a message and an inner
 * exception keeps the underlying cause.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class ConnectionException : Exception
    {
        /// <summary>
        /// Called during deserialization to restore the base exception's state from the
        /// SerializationInfo.
        /// </summary>
        protected ConnectionException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public ConnectionException() : base() { }

        public ConnectionException(string message) : base(message) { }

        public ConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
}

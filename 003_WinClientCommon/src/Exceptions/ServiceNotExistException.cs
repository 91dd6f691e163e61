/*
 * Exception type for a service that does not exist, following the usual constructor pattern.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class ServiceNotExistException : Exception
    {
        /// <summary>
        /// Deserialization hook that passes the stored data straight to Exception, since this class
        /// adds no fields.
        /// </summary>
        protected ServiceNotExistException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public ServiceNotExistException() : base() { }

        public ServiceNotExistException(string message) : base(message) { }

        public ServiceNotExistException(string message, Exception innerException) : base(message, innerException) { }
    }
}

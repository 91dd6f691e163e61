/*
 * Exception type for a service that has not started; it declares no fields of its own.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class ServiceNotStartedException : Exception
    {
        protected ServiceNotStartedException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        /// <summary>
        /// The parameterless form leaves Message as the default text supplied by the base
        /// Exception.
        /// </summary>
        public ServiceNotStartedException() : base() { }

        public ServiceNotStartedException(string message) : base(message) { }

        public ServiceNotStartedException(string message, Exception innerException) : base(message, innerException) { }
    }
}

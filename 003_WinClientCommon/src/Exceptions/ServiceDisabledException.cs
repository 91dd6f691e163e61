/*
 * Exception type for a service found in a disabled state, with the standard constructors.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class ServiceDisabledException : Exception
    {
        protected ServiceDisabledException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public ServiceDisabledException() : base() { }

        public ServiceDisabledException(string message) : base(message) { }

        /// <summary>
        /// Sets the lower-level error as InnerException, so its stack trace stays alongside the
        /// message.
        /// </summary>
        public ServiceDisabledException(string message, Exception innerException) : base(message, innerException) { }
    }
}

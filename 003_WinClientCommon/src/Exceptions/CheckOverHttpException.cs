/*
 * Exception type for a failed check over HTTP, with the usual set of public constructors.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class CheckOverHttpException : Exception
    {
        /// <summary>
        /// Rebuilds the message and inner exception from serialized data when an instance is
        /// deserialized.
        /// </summary>
        protected CheckOverHttpException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public CheckOverHttpException() : base() { }

        public CheckOverHttpException(string message) : base(message) { }

        public CheckOverHttpException(string message, Exception innerException) : base(message, innerException) { }
    }
}

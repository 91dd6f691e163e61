/*
 * Exception type for running out of disk space, with four constructors including one for
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class HddSpaceEmptyException : Exception
    {
        /// <summary>
        /// Protected so that the serializer and any subclass can restore the message and inner
        /// exception.
        /// </summary>
        protected HddSpaceEmptyException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public HddSpaceEmptyException() : base() { }

        public HddSpaceEmptyException(string message) : base(message) { }

        public HddSpaceEmptyException(string message, Exception innerException) : base(message, innerException) { }
    }
}

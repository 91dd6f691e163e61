/*
 * Exception type for a failure while updating the server list, with the standard constructor set.
 */
using System;
using System.Runtime.Serialization;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public class UpdateServersListException : Exception
    {
        /// <summary>
        /// Restores the message and inner exception from SerializationInfo when the exception is
        /// deserialized.
        /// </summary>
        protected UpdateServersListException(SerializationInfo info, StreamingContext ctxt)
            : base(info, ctxt)
        { }

        /// <summary>
        /// Leaves Message at the default supplied by the base class.
        /// </summary>
        public UpdateServersListException() : base()
        { }

        public UpdateServersListException(string message) : base(message)
        { }

        public UpdateServersListException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}

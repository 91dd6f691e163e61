/*
 * Exception type for failures involving an application update certificate; it is sealed and
 * carries only a message and an optional inner exception.
 */
using System;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public sealed class AppUpdateCertificateException : Exception
    {
        public AppUpdateCertificateException(string message) : base(message) { }

        public AppUpdateCertificateException() : base() { }

        public AppUpdateCertificateException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}

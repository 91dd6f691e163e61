/*
 * Exception type for split tunneling errors; one overload also records a Win32 error code.
 */
using System;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.Common.Exceptions
{
    [Serializable]
    public sealed class SplitTunnelingException : Exception
    {
        public SplitTunnelingException()
        { }

        public SplitTunnelingException(string message, Win32Error error) : this(message)
        {
            // Stored in Data as the error's name followed by its numeric value in parentheses,
            // leaving Message unchanged.
            Data.Add("ErrorCode", error.ToString() + " (" + (int) error + ")");
        }

        public SplitTunnelingException(string message) : base(message)
        { }

        public SplitTunnelingException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}

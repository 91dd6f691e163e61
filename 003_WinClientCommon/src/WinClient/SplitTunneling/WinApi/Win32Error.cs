namespace WinClient.SplitTunneling.WinApi
{
    /// <summary>
    /// Windows error codes (winerror.h) returned by the native calls of split tunnelling, routing
    /// and service control. It sits in Common because Common's SplitTunnelingException takes it.
    /// </summary>
    public enum Win32Error : uint
    {
        ERROR_SUCCESS = 0,
        NO_ERROR = 0,
        Success = 0,
        ERROR_INSUFFICIENT_BUFFER = 122,
        DriverSignaturesNotSupported = 577,
        ServiceAlreadyRunning = 1056,
        ServiceDoesntExists = 1060,
        ServiceNotActive = 1062,
        ERROR_NOT_FOUND = 1168,
        ERROR_OBJECT_ALREADY_EXISTS = 5010,
        FWP_E_CALLOUT_NOT_FOUND = 0x80320001,
        FWP_E_FILTER_NOT_FOUND = 0x80320003,
        FWP_E_CONTEXT_NOT_FOUND = 0x80320006,
        FWP_E_SUBLAYER_NOT_FOUND = 0x80320007,
        FWP_E_ALREADY_EXISTS = 0x80320009,
        // Has no code in winerror.h; a value no call returns.
        FWP_E_FLTENUM_POST_IKEEXT_METHOD = 0x8032FFFF
    }
}

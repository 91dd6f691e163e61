namespace WinClient.Common.Entities;

/// <summary>
/// Why a connection failed. NoError is the wrappers' name for None.
/// </summary>
public enum ErrorReason
{
    None = 0,
    NoError = None,
    BadCredentials,
    WrongLogin,
    MissingCredentials,
    Canceled,
    Timeout,
    ConnectionTimeout,
    ConnectingError,
    Misconfigured,
    ServiceNotRunning,
    UnableToCreateVPNAdapter,
    CantRemoveVPNAdapter,
    CantSendTrafficThroughAdapter,
    ChangeAdapter,
    WireguardServiceBroken,
    WireguardWeakHostSend
}

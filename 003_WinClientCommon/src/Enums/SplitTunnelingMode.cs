namespace WinClient.Common.Enums;

/// <summary>
/// Split tunnelling mode. InternetOnly: the listed apps and sites bypass the VPN (the settings call
/// it Bypass, BypassVpn or SmartExclude). VpnOnly: only the listed apps and sites use the VPN
/// (Tunnel, Reversed).
/// </summary>
public enum SplitTunnelingMode
{
    Disabled = 0,
    InternetOnly = 1,
    Bypass = InternetOnly,
    BypassVpn = InternetOnly,
    SmartExclude = InternetOnly,
    VpnOnly = 2,
    Tunnel = VpnOnly,
    Reversed = VpnOnly,
    General = 3
}

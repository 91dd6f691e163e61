namespace WinClient.Common.Enums;

/// <summary>
/// VPN protocol. IKEV2 and WireGuard are other spellings of IKEv2 and Wireguard used by some
/// callers; they are the same values.
/// </summary>
public enum VPNType
{
    undefined = -1,
    Automatic = 0,
    OpenVPN = 1,
    IKEv2 = 2,
    Wireguard = 3,
    WithoutVpn = 4,
    IKEV2 = IKEv2,
    WireGuard = Wireguard
}

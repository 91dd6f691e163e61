/*
 * Marks a WireGuard connection and carries no settings beyond its type.
 */
using WinClient.Common.Enums;

namespace WinClient.Common.Entities.VPN;

public class WireguardVPNInfo : IVPNInfo
{
    public VPNType VPNType => VPNType.Wireguard;
}

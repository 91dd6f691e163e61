/*
 * Marks an IKEv2 connection and carries no settings beyond its type.
 */
using WinClient.Common.Enums;

namespace WinClient.Common.Entities.VPN;

public class IKEv2VPNInfo : IVPNInfo
{
    public VPNType VPNType => VPNType.IKEv2;
}

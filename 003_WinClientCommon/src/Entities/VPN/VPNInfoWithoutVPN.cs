/*
 * Stands for the no-VPN choice: it reports the WithoutVpn type and holds no settings.
 */
using WinClient.Common.Enums;

namespace WinClient.Common.Entities.VPN;

public class VPNInfoWithoutVPN : IVPNInfo
{
    public VPNType VPNType => VPNType.WithoutVpn;
}

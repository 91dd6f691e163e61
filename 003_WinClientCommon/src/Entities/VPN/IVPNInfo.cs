/*
 * Connection details that report which VPN protocol they are for.
 */
using WinClient.Common.Enums;

namespace WinClient.Common.Entities.VPN;

public interface IVPNInfo
{
    VPNType VPNType { get; }
}

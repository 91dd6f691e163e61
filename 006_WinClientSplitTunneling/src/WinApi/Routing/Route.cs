using WinClient.VPN.Wrappers.Helpers.IKEv2;

namespace WinClient.SplitTunneling.WinApi.Routing;

/// <summary>
/// One IPv4 route: destination and mask through a gateway on an interface.
/// </summary>
internal class Route
{
    public IN_ADDR NetworkDestination { get; private set; }
    public IN_ADDR Netmask { get; private set; }
    public IN_ADDR Gateway { get; private set; }
    public uint InterfaceIndex { get; private set; }

    public static Route Create(IN_ADDR destination, IN_ADDR netmask, IN_ADDR gateway, uint interfaceIndex) =>
        new()
        {
            NetworkDestination = destination,
            Netmask = netmask,
            Gateway = gateway,
            InterfaceIndex = interfaceIndex
        };

    /// <summary>
    /// One route per gateway.
    /// </summary>
    public static Route[] Create(IN_ADDR destination, IN_ADDR netmask, IEnumerable<string> gateways, uint interfaceIndex) =>
        gateways.Select(gateway => Create(destination, netmask, new IN_ADDR(gateway), interfaceIndex)).ToArray();
}

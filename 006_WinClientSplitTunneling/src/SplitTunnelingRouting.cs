/*
 * Adjusts the IPv4 routing table for split tunnelling and records every change in one static
 * RouteHistory. TunnelUp first reverts earlier changes. In InternetOnly mode it then just returns
 * the ISP address. In VpnOnly mode it finds the first connected VPN adapter and adds host routes
 * for two DNS servers through that adapter's gateways. It then rewrites the default-type routes in
 * a way that depends on the VPN protocol. TunnelDown picks Revert or Reset depending on whether a
 * VPN adapter is still connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;
using WinClient.SplitTunneling.Data;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.VPN;
using WinClient.VPN.Wrappers.Helpers.IKEv2;
using WinClient.SplitTunneling.WinApi.Routing;

namespace WinClient.SplitTunneling
{
    internal static class SplitTunnelingRouting
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// TunnelUp and TunnelDown share this one static history, and every route edit goes through
        /// it.
        /// </summary>
        private static readonly RouteHistory RouteHistory = new RouteHistory();

        public static bool TunnelUp(SplitTunnelSettings settings, out string tunnelIp)
        {
            tunnelIp = string.Empty;
            try
            {
                // Called before any new routes are added, and called again in the catch below when
                // something throws.
                RouteHistory.Revert();

                switch (settings.TunnelMode)
                {
                    case SplitTunnelingMode.InternetOnly:
                        tunnelIp = RouteManager.GetInternetServiceProviderAddress();
                        break;
                    case SplitTunnelingMode.VpnOnly:
                        {
                            // Refreshed before ForwardRows is read, so the gateway lookup below
                            // sees the current table.
                            RouteHistory.TableRefresh();

                            if (!TryGetConnectedOurVpnAddress(out VPNType vpnType, out tunnelIp, out uint interfaceIndex))
                            {
                                _logger.Warn("Unable to find VPN connection address");
                                return false;
                            }

                            var gateways = RouteHistory.ForwardRows
                                .Where(r => r.dwForwardIfIndex == interfaceIndex)
                                .Select(r => r.dwForwardNextHop.ToString()).ToHashSet().ToArray();

                            AddDnsServers(gateways, interfaceIndex);

                            var gatewayVpnRoutes = Route.Create(
                                new IN_ADDR("0.0.0.0"),
                                new IN_ADDR("0.0.0.0"),
                                gateways,
                                interfaceIndex);

                            switch (vpnType)
                            {
                                case VPNType.IKEV2:
                                    BypassTunnelingIkev2(gateways, gatewayVpnRoutes, interfaceIndex);
                                    break;
                                case VPNType.WireGuard:
                                    BypassTunnelingWireguard(gateways, gatewayVpnRoutes, interfaceIndex);
                                    break;
                                case VPNType.OpenVPN:
                                    BypassTunnelingOpenVpn(gateways, gatewayVpnRoutes, interfaceIndex);
                                    break;
                                default:
                                    _logger.Warn("Unknown VPN protocol " + vpnType.ToString());
                                    return false;
                            }

                            break;
                        }
                    default:
                        _logger.Warn("Unknown VPN tunnel mode " + settings.TunnelMode.ToString());
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from TryGetConnectedOurVpnAddress, ends here and
                // undoes partial route changes through Revert.
                RouteHistory.Revert();
                _logger.Error(e);
                return false;
            }
        }

        public static void TunnelDown(SplitTunnelSettings settings)
        {
            // Reverts while a VPN adapter is still up or the event is Unstable; otherwise resets.
            if (IsConnected() || settings.ConnectionEvent == ConnectionEvent.Unstable)
            {
                RouteHistory.Revert();
            }
            else
            {
                RouteHistory.Reset();
            }
        }

        private static void AddDnsServers(string[] gateways, uint interfaceIndex)
        {
            string[] ourDnsSecurePublicProtectionServers = { Constants.DNS1, Constants.DNS2 };

            foreach (var ourDnsServer in ourDnsSecurePublicProtectionServers)
            {
                foreach (var gateway in gateways)
                {
                    var route = Route.Create(new IN_ADDR(ourDnsServer), IN_ADDR.INADDR_BROADCAST, new IN_ADDR(gateway), interfaceIndex);
                    RouteHistory.AddOrUpdate(false, route);
                }
            }
        }

        private static void BypassTunnelingIkev2(string[] gateways, Route[] gatewayVpnRoutes, uint interfaceIndex)
        {
            // Special IKEv2 bypass. Remove original gateway, and add it back as route with primary metric
            if (RouteHistory.Remove(gatewayVpnRoutes))
            {
                // Adds the gateway route again with an active metric
                RouteHistory.Add(true, gatewayVpnRoutes);
            }

            var ikeV2Routes = Route.Create(
                new IN_ADDR("224.0.0.0"),
                new IN_ADDR("240.0.0.0"),
                gateways,
                interfaceIndex);

            RouteHistory.AddOrUpdate(true, ikeV2Routes);
        }

        private static void BypassTunnelingWireguard(string[] gateways, Route[] gatewayVpnRoutes, uint interfaceIndex)
        {
            var wireGuardRoutesToRemove = gateways
                .Select(gateway => Route.Create(new IN_ADDR("128.0.0.0"), new IN_ADDR("128.0.0.0"), new IN_ADDR(gateway), interfaceIndex))
                .Union(gateways
                    .Select(gateway => Route.Create(new IN_ADDR("0.0.0.0"), new IN_ADDR("128.0.0.0"), new IN_ADDR(gateway), interfaceIndex)))
                .ToArray();

            foreach (var route in wireGuardRoutesToRemove)
            {
                RouteHistory.Remove(route);
            }

            // Once the halves are removed, the full default routes through the gateways are added
            // or updated.
            RouteHistory.AddOrUpdate(true, gatewayVpnRoutes);
        }

        private static void BypassTunnelingOpenVpn(string[] gateways, Route[] gatewayVpnRoutes, uint interfaceIndex)
        {
            // Removes the full default route and both /1 halves for each gateway, then the
            // AddOrUpdate below writes the default routes back.
            var openVpnRoutesToRemove = Route.Create(
                    new IN_ADDR("0.0.0.0"), new IN_ADDR("0.0.0.0"), gateways, interfaceIndex)
                .Union(Route.Create(new IN_ADDR("128.0.0.0"), new IN_ADDR("128.0.0.0"), gateways, interfaceIndex))
                .Union(Route.Create(new IN_ADDR("0.0.0.0"), new IN_ADDR("128.0.0.0"), gateways, interfaceIndex))
                .ToArray();

            foreach (var route in openVpnRoutesToRemove)
            {
                RouteHistory.Remove(route);
            }

            RouteHistory.AddOrUpdate(true, gatewayVpnRoutes);
        }

        /// <summary>
        /// Uses the cached interface list (forceRefresh: false).
        /// </summary>
        private static bool IsConnected()
        {
            return ApplicationNetwork.GetAllNetworkInterfaces(forceRefresh: false)
                .Any(OurConnectedVpnInterface);
        }

        private static bool OurConnectedVpnInterface(NetworkInterface ni)
        {
            // The adapter name must match a key of OurTunnelNameMapping, ignoring case; loopback
            // and Tunnel-type adapters are excluded even when the name matches, and the adapter
            // must be Up.
            if (TunnelConfig.OurTunnelNameMapping.All(t => !t.Key.Equals(ni.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            return ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                   ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                   ni.OperationalStatus == OperationalStatus.Up;
        }

        /// <summary>
        /// Returns on the first qualifying adapter, so when several are connected only the first
        /// one enumerated is used.
        /// </summary>
        private static bool TryGetConnectedOurVpnAddress(out VPNType vpnType, out string tunnelIp, out uint interfaceIndex)
        {
            tunnelIp = string.Empty;
            var gatewayAddresses = new List<string>();
            vpnType = VPNType.undefined;
            interfaceIndex = 0;

            foreach (var ni in ApplicationNetwork.GetAllNetworkInterfaces(forceRefresh: false))
            {
                if (!OurConnectedVpnInterface(ni))
                {
                    continue;
                }

                foreach (var gatewayAddress in ni.GetIPProperties().GatewayAddresses)
                {
                    if (gatewayAddress.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !gatewayAddress.Address.Equals(IPAddress.Any))
                    {
                        gatewayAddresses.Add(gatewayAddress.Address.ToString());
                    }
                }

                // First throws when the adapter has no IPv4 unicast address; TunnelUp's catch then
                // reverts and returns false.
                var tunnelAddress = ni.GetIPProperties().UnicastAddresses
                    .First(i => i.Address.AddressFamily == AddressFamily.InterNetwork).Address;

                if (gatewayAddresses.Count == 0)
                {
                    // In case we're unable to determine gateway address, we use the VPN connection address
                    gatewayAddresses.Add(tunnelAddress.ToString());
                }

                tunnelIp = tunnelAddress.ToString();
                // The index comes from the IPv4 properties, which is what TunnelUp matches against
                // dwForwardIfIndex.
                interfaceIndex = (uint)ni.GetIPProperties().GetIPv4Properties().Index;
                // First cannot fail here, because OurConnectedVpnInterface already matched the
                // name against the same keys.
                vpnType = TunnelConfig.OurTunnelNameMapping.First(i => string.Equals(
                    i.Key,
                    ni.Name,
                    StringComparison.OrdinalIgnoreCase)).Value;
                return true;
            }

            return false;
        }
    }
}

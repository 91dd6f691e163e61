/*
 * Wraps GetIpForwardTable to list the IPv4 routes, and uses that table to find the local IPv4
 * address that traffic outside the tunnels leaves from.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using WinClient.Common.Helpers;
using WinClient.VPN;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers.IKEv2;

namespace WinClient.SplitTunneling.WinApi.Routing;

/// <summary>
/// Reads the system IPv4 routing table.
/// </summary>
internal static class RouteManager
{
    public static IEnumerable<MIB_IPFORWARDROW> GetForwardRowTable()
    {
        var size = 0;
        // This first call, with no buffer, only asks for the size: the API sets size and returns
        // ERROR_INSUFFICIENT_BUFFER, and any other result throws. true asks for the rows in sorted
        // order.
        var error = NetworkNativeMethods.GetIpForwardTable(IntPtr.Zero, ref size, true);
        if (error != Win32Error.ERROR_INSUFFICIENT_BUFFER)
        {
            throw new InvalidOperationException($"GetIpForwardTable getting table size error: {error}");
        }

        var tablePtr = Marshal.AllocHGlobal(size);
        try
        {
            error = NetworkNativeMethods.GetIpForwardTable(tablePtr, ref size, true);
            if (error != Win32Error.ERROR_SUCCESS)
            {
                throw new InvalidOperationException($"GetIpForwardTable error: {error}");
            }

            // Rows are parsed by OpenVPN.ReadIpForwardTable; the finally frees the buffer whether
            // that succeeds or throws.
            return OpenVPN.ReadIpForwardTable(tablePtr);
        }
        finally
        {
            Marshal.FreeHGlobal(tablePtr);
        }
    }

    /// <summary>
    /// IPv4 address of the interface, other than our tunnels, that holds the best default route;
    /// empty when there is none.
    /// </summary>
    public static string GetInternetServiceProviderAddress()
    {
        // Only interfaces that are up and not named as one of the app's tunnels can supply the
        // address.
        var interfaces = ApplicationNetwork.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && !TunnelConfig.ContainsTunnelName(ni.Name))
            .ToArray();

        var defaultRoutes = GetForwardRowTable()
            .Where(r => r.dwForwardDest == IN_ADDR.INADDR_ANY && r.dwForwardMask == IN_ADDR.INADDR_ANY)
            .OrderBy(r => r.dwForwardMetric1);
        foreach (var route in defaultRoutes)
        {
            // Example: default routes with metric 25 on interface 12 and metric 35 on interface 7.
            // If no eligible interface with IPv4 index 12 has an IPv4 unicast address, the first
            // IPv4 address of interface 7 is returned.
            var address = interfaces
                .Where(ni => ni.Supports(NetworkInterfaceComponent.IPv4) &&
                             ni.GetIPProperties().GetIPv4Properties()?.Index == route.dwForwardIfIndex)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address != null)
            {
                return address.Address.ToString();
            }
        }

        return string.Empty;
    }
}

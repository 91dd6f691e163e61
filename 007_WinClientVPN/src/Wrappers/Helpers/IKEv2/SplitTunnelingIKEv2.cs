using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using NLog;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.WinApi;


namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	public static class SplitTunnelingIKEv2
	{
		private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

		public static bool AddRoute()
		{
			try
			{
				_logger.Trace("Adding default gateway route for IKEv2");

				if (!AboutRights.IsAdministrator)
				{
					_logger.Warn("You have not admin rights");
					return false;
				}

				var ikev2Name = WinClient.VPN.Wrappers.IKEv2.VPNNAME;
				// The name comparison is ordinal, so case must match exactly; the first matching
				// adapter wins.
				var tunInterface = Array.Find(
					ApplicationNetwork.GetAllNetworkInterfaces(false),
						i => string.Equals(i.Name, ikev2Name, StringComparison.Ordinal));
				if (tunInterface == null)
				{
					_logger.Warn($"VPN adapter \"{ikev2Name}\" not found");
					return false;
				}
				var vpnIpProps = tunInterface.GetIPProperties();
				var vpnIp4Props = vpnIpProps.GetIPv4Properties();

				// checked makes an out-of-range index throw instead of wrapping; the catch then
				// returns false.
				var ipInterfaceRow = new MIB_IPINTERFACE_ROW(ADDRESS_FAMILY.AF_INET, checked((uint)vpnIp4Props.Index));
				// Filling this row supplies the Metric that the new route copies.
				var entryResult = NetworkNativeMethods.GetIpInterfaceEntry(ref ipInterfaceRow);
				if (entryResult != Win32Error.ERROR_SUCCESS)
				{
					_logger.Warn($"GetIpInterfaceEntry failed: {entryResult}");
					return false;
				}

				// Create route
				var vpnIp = vpnIpProps.UnicastAddresses.FirstOrDefault(i => i.Address.AddressFamily == AddressFamily.InterNetwork);
				if (vpnIp == null)
				{
					_logger.Warn("Network properties has no interNetwork address");
					return false;
				}

				// A destination and mask of INADDR_ANY give a route that matches every IPv4
				// address.
				var route = new MIB_IPFORWARDROW
				{
					dwForwardDest = IN_ADDR.INADDR_ANY,
					dwForwardMask = IN_ADDR.INADDR_ANY,
					dwForwardNextHop = new IN_ADDR(vpnIp.Address.GetAddressBytes()),
					dwForwardIfIndex = checked((uint)vpnIp4Props.Index),
					dwForwardMetric1 = ipInterfaceRow.Metric,
					dwForwardType = MIB_IPFORWARD_TYPE.MIB_IPROUTE_TYPE_INDIRECT,
					dwForwardProto = MIB_IPFORWARD_PROTO.MIB_IPPROTO_NETMGMT
				};

				var createResult = NetworkNativeMethods.CreateIpForwardEntry(ref route);
				if (createResult != Win32Error.ERROR_SUCCESS)
				{
					_logger.Warn($"CreateIpForwardEntry failed: {createResult}");
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
				return false;
			}
		}
	}
}

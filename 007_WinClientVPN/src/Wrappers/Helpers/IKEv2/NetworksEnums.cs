/*
 * Interop enumerations for the IP Helper route and interface structures; the numeric values are
 * passed to native code, so they must stay as declared.
 */
namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	public enum NL_ROUTE_ORIGIN
	{
		NlroManual,
		NlroWellKnown,
		NlroDHCP,
		NlroRouterAdvertisement,
		Nlro6to4
	}

	public enum MIB_IPFORWARD_TYPE
	{
		MIB_IPROUTE_TYPE_OTHER = 1,
		MIB_IPROUTE_TYPE_INVALID = 2,
		MIB_IPROUTE_TYPE_DIRECT = 3,
		MIB_IPROUTE_TYPE_INDIRECT = 4,
	}

	/// <summary>
	/// SplitTunnelingIKEv2 uses this value to mark the route it creates.
	/// </summary>
	public enum MIB_IPFORWARD_PROTO : uint
	{
		MIB_IPPROTO_NETMGMT = 3
	}

	public enum ADDRESS_FAMILY : ushort
	{
		AF_INET = 2
	}

	public enum NL_ROUTER_DISCOVERY_BEHAVIOR
	{
		RouterDiscoveryDisabled = 0,
		RouterDiscoveryEnabled = 1,
		RouterDiscoveryDhcp = 2,
		/// <summary>
		/// The -1 members mean leave the current setting unchanged.
		/// </summary>
		RouterDiscoveryUnchanged = -1
	}


	public enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR
	{
		LinkLocalAlwaysOff = 0,
		LinkLocalDelayed = 1,
		LinkLocalAlwaysOn = 2,
		LinkLocalUnchanged = -1
	}
}

/*
 * Lays out one IPv4 route row as the IP helper API returns it, so rows can be read straight out of
 * the table buffer.
 */
using System.Runtime.InteropServices;

namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	/// <summary>
	/// One IPv4 route of the IP helper API (ipmib.h), 56 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MIB_IPFORWARDROW
	{
		public IN_ADDR dwForwardDest;
		public IN_ADDR dwForwardMask;
		public uint dwForwardPolicy;
		public IN_ADDR dwForwardNextHop;
		public uint dwForwardIfIndex;
		public MIB_IPFORWARD_TYPE dwForwardType;
		public MIB_IPFORWARD_PROTO dwForwardProto;
		public uint dwForwardAge;
		public uint dwForwardNextHopAS;
		/// <summary>
		/// RouteManager orders the default routes by this metric, lowest first.
		/// </summary>
		public uint dwForwardMetric1;
		public uint dwForwardMetric2;
		public uint dwForwardMetric3;
		public uint dwForwardMetric4;
		public uint dwForwardMetric5;

		public override string ToString()
		{
			return $"{dwForwardDest}/{dwForwardMask} via {dwForwardNextHop} if {dwForwardIfIndex} metric {dwForwardMetric1} {dwForwardType} {dwForwardProto}";
		}
	}
}

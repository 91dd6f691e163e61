/*
 * Maps the native per-interface IP settings row for P/Invoke. Field order and sizes follow the
 * native struct, so adding, removing or resizing a field shifts every field after it.
 */
using System.Runtime.InteropServices;

namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	/// <summary>
	/// IP settings of one interface (netioapi.h), 168 bytes; GetIpInterfaceEntry fills it from
	/// Family and InterfaceIndex.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MIB_IPINTERFACE_ROW
	{
		public ADDRESS_FAMILY Family;
		/// <summary>
		/// The 8-byte LUID is aligned to 8, so padding follows Family.
		/// </summary>
		public ulong InterfaceLuid;
		public uint InterfaceIndex;
		public uint MaxReassemblySize;
		public ulong InterfaceIdentifier;
		public uint MinRouterAdvertisementInterval;
		public uint MaxRouterAdvertisementInterval;
		/// <summary>
		/// The native BOOLEAN is one byte; U1 keeps it from marshaling as a 4-byte BOOL, which
		/// would shift every later field.
		/// </summary>
		[MarshalAs(UnmanagedType.U1)] public bool AdvertisingEnabled;
		[MarshalAs(UnmanagedType.U1)] public bool ForwardingEnabled;
		[MarshalAs(UnmanagedType.U1)] public bool WeakHostSend;
		[MarshalAs(UnmanagedType.U1)] public bool WeakHostReceive;
		[MarshalAs(UnmanagedType.U1)] public bool UseAutomaticMetric;
		[MarshalAs(UnmanagedType.U1)] public bool UseNeighborUnreachabilityDetection;
		[MarshalAs(UnmanagedType.U1)] public bool ManagedAddressConfigurationSupported;
		[MarshalAs(UnmanagedType.U1)] public bool OtherStatefulConfigurationSupported;
		[MarshalAs(UnmanagedType.U1)] public bool AdvertiseDefaultRoute;
		public NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;
		public uint DadTransmits;
		public uint BaseReachableTime;
		public uint RetransmitTime;
		public uint PathMtuDiscoveryTimeout;
		public NL_LINK_LOCAL_ADDRESS_BEHAVIOR LinkLocalAddressBehavior;
		public uint LinkLocalAddressTimeout;
		/// <summary>
		/// An inline array of exactly 16 uints; the constructor allocates it so the marshaller has
		/// all 16 elements to copy.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public uint[] ZoneIndices;
		public uint SitePrefixLength;
		public uint Metric;
		public uint NlMtu;
		[MarshalAs(UnmanagedType.U1)] public bool Connected;
		[MarshalAs(UnmanagedType.U1)] public bool SupportsWakeUpPatterns;
		[MarshalAs(UnmanagedType.U1)] public bool SupportsNeighborDiscovery;
		[MarshalAs(UnmanagedType.U1)] public bool SupportsRouterDiscovery;
		public uint ReachableTime;
		public NL_INTERFACE_OFFLOAD_ROD TransmitOffload;
		public NL_INTERFACE_OFFLOAD_ROD ReceiveOffload;
		[MarshalAs(UnmanagedType.U1)] public bool DisableDefaultRoutes;

		/// <summary>
		/// this() zeroes every field before the two lookup keys are set.
		/// </summary>
		public MIB_IPINTERFACE_ROW(ADDRESS_FAMILY family, uint interfaceIndex) : this()
		{
			Family = family;
			InterfaceIndex = interfaceIndex;
			ZoneIndices = new uint[16];
		}
	}
}

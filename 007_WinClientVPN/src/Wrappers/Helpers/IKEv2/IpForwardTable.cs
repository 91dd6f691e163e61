/*
 * Interop layout of a route table: a count, then one inline MIB_IPFORWARDROW.
 */
using System.Runtime.InteropServices;

namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	[ComVisible(false)]
	public struct IPForwardTable
	{
		public uint Size;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		public MIB_IPFORWARDROW[] Table;
	}
}

/*
 * Declares P/Invoke entry points into the Windows IP Helper library for adding and deleting IPv4
 * routes, reading per-interface IP settings, reading the IPv4 route and TCP tables, and changing a
 * TCP connection's state. Each reports failure through a returned Win32Error code rather than an
 * exception, and the two table readers fill a caller-allocated buffer whose size is passed by
 * reference.
 */
using System;
using System.Runtime.InteropServices;
using WinClient.SplitTunneling.WinApi;
using WinClient.VPN.Wrappers.Helpers;

namespace WinClient.VPN.Wrappers
{
    public class NetworkNativeMethods
    {
        [DllImport("Iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error CreateIpForwardEntry(ref Helpers.IKEv2.MIB_IPFORWARDROW route);

        [DllImport("Iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error DeleteIpForwardEntry(ref Helpers.IKEv2.MIB_IPFORWARDROW route);
        [DllImport("Iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error GetIpInterfaceEntry(ref Helpers.IKEv2.MIB_IPINTERFACE_ROW row);
        /// <summary>
        /// Fills the row with default values; the caller then sets the address family and interface
        /// before passing the row to GetIpInterfaceEntry.
        /// </summary>
        [DllImport("Iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern void InitializeIpInterfaceEntry(out Helpers.IKEv2.MIB_IPINTERFACE_ROW row);
        /// <summary>
        /// Called first with a buffer that is too small to learn the needed size through pdwSize,
        /// then again with a buffer of that size; bOrder set to true returns the rows sorted.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
        /// <summary>
        /// Unlike the other imports, SetLastError is true here, so Marshal.GetLastWin32Error can be
        /// read after the call.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error SetTcpEntry(IntPtr pTcpRow);
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Win32Error GetTcpTable2(IntPtr tcpTable, ref int sizePointer, [MarshalAs(UnmanagedType.Bool)] bool order);
    }
}

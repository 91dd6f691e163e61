/*
 * Declares the Windows helpers and the filtering library calls that the kill switch is built from.
 * A caller opens an engine with FilterEngineOpen, passes that handle to each filter call and
 * releases it with FilterEngineClose. Each call that takes a filter GUID by ref names the filter
 * it adds, and FilterDeleteByGuid takes that GUID to remove it.
 */
using System.Runtime.InteropServices;

namespace WinClient.KillSwitch.Helpers;

/// <summary>
/// Windows calls of the kill switch, and the exports of the native WFP kill-switch library that
/// DllHelper loads from the application folder. Library calls return 0 on success.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// This one name is shared by every library import below, so renaming the library means
    /// changing only this constant.
    /// </summary>
    internal const string KillSwitchLibrary = "TorneriaVPN.KillSwitch.Library.dll";

    /// <summary>
    /// Returns IntPtr.Zero on failure, with the reason in Marshal.GetLastWin32Error because
    /// SetLastError is set.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LoadLibrary(string fileName);

    /// <summary>
    /// Empties the system DNS client cache. SetLastError is not set, so only the bool result
    /// reports a failure.
    /// </summary>
    [DllImport("dnsapi.dll")]
    public static extern bool DnsFlushResolverCache();

    /// <summary>
    /// Removes the ARP entries of the interface with this index. It returns a Win32 error code,
    /// which is 0 on success.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    public static extern int FlushIpNetTable(int ifIndex);

    /// <summary>
    /// The engine handle is written through ref, and every library call below takes it.
    /// </summary>
    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterEngineOpen(ref IntPtr engineHandle);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterEngineClose(IntPtr engineHandle);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ClearBlockedApps(IntPtr engineHandle);

    /// <summary>
    /// The array is marshaled as a pointer to its first element. count is the number of entries the
    /// native side reads, so it may not exceed ips.Length.
    /// </summary>
    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AllowServersTraffic(IntPtr engineHandle, uint[] ips, int count);

    /// <summary>
    /// The IPv4 and IPv6 block-all filters are separate calls with their own GUIDs, so lifting both
    /// takes two FilterDeleteByGuid calls.
    /// </summary>
    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterBlockAll4(IntPtr engineHandle, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterBlockAll6(IntPtr engineHandle, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterBlockPort(IntPtr engineHandle, uint port, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterBlockPortV6(IntPtr engineHandle, uint port, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowPortAdapter(IntPtr engineHandle, uint port, Guid adapter, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int FilterAllowPortFilepath(IntPtr engineHandle, uint port, string filePath, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowLoopBack4(IntPtr engineHandle, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowLoopBack6(IntPtr engineHandle, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowIpRange(IntPtr engineHandle, uint start, uint end, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowVPNServer(IntPtr engineHandle, uint ip, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterAllowVPNAdapter(IntPtr engineHandle, Guid adapter, ref Guid filterGuid);

    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int FilterAllowFilePath(IntPtr engineHandle, string filePath, ref Guid filterGuid);

    /// <summary>
    /// Takes by value the GUID that an earlier Filter call received by ref.
    /// </summary>
    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int FilterDeleteByGuid(IntPtr engineHandle, Guid filterGuid);

    /// <summary>
    /// Returns no filter GUID, so FilterDeleteByGuid cannot address these rules. permittedAddresses
    /// and count follow the same rule as in AllowServersTraffic.
    /// </summary>
    [DllImport(KillSwitchLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int FilterBlockFilePath(IntPtr engineHandle, string filePath, string ruleKey, Guid adapter,
        uint[] permittedAddresses, int count);
}

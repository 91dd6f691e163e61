/*
 * Creates or reconfigures the Windows service that runs one tunnel. Add opens the service control
 * manager, creates a demand-start, own-process service whose command line comes from BinaryPath,
 * and then sets its SID type. Update rewrites only the command line of a service the caller
 * already holds open. Failures come back as false, and Add also returns the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using WinClient.Common.Helpers.WinApi;

namespace WinClient.VPN.Wrappers.Helpers.Wireguard;

/// <summary>
/// Registers the tunnel service with the service control manager (advapi32): one service per
/// tunnel, named after the config file, that runs the WireGuard service exe on that config.
/// </summary>
public static class WireguardService
{
    /// <summary>
    /// The name is fixed by VPNNAME, so a second Add fails while a service with that name exists.
    /// </summary>
    public static string ServiceName => $"WireGuardTunnel${Wrappers.Wireguard.VPNNAME}";

    private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
    private const uint SERVICE_DEMAND_START = 0x3;
    private const uint SERVICE_ERROR_NORMAL = 0x1;
    private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
    private const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;
    private const uint SERVICE_SID_TYPE_UNRESTRICTED = 1;

    public static bool Add(string exePath, string configPath, out int errorCode)
    {
        // AllAccess includes the create-service right that CreateService needs.
        IntPtr manager = WinServiceNativeMethods.OpenSCManager(null, null, ScmAccessRights.AllAccess);
        if (manager == IntPtr.Zero)
        {
            errorCode = Marshal.GetLastWin32Error();
            return false;
        }

        try
        {
            // Dependencies is a NUL-separated list ended by an extra NUL, so the service starts
            // only after Nsi and TcpIp; a null account runs it as LocalSystem.
            IntPtr service = CreateService(manager, ServiceName, $"{Wrappers.Wireguard.VPNNAME} tunnel", ServiceAccessRights.AllAccess,
                SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL, BinaryPath(exePath, configPath),
                null, IntPtr.Zero, "Nsi\0TcpIp\0\0", null, null);
            if (service == IntPtr.Zero)
            {
                errorCode = Marshal.GetLastWin32Error();
                return false;
            }

            // The unrestricted SID type gives the service its own service SID, which access rules
            // can then name.
            var sidInfo = new SERVICE_SID_INFO { dwServiceSidType = SERVICE_SID_TYPE_UNRESTRICTED };
            bool ok = ChangeServiceConfig2(service, SERVICE_CONFIG_SERVICE_SID_INFO, ref sidInfo);
            // The error is read before CloseServiceHandle, which could overwrite the last error.
            errorCode = ok ? 0 : Marshal.GetLastWin32Error();
            // The manager handle is left to finally, which closes it on every path, including when
            // CreateService fails.
            WinServiceNativeMethods.CloseServiceHandle(service);
            return ok;
        }
        finally
        {
            WinServiceNativeMethods.CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// SERVICE_NO_CHANGE and the null strings keep every setting but the command line. The handle
    /// needs the change-config right and stays the caller's to close; no error code is returned.
    /// </summary>
    public static bool Update(IntPtr serviceHandle, string exePath, string configPath)
    {
        return ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE,
            BinaryPath(exePath, configPath), null, IntPtr.Zero, null, null, null, null);
    }

    // The service exe runs the tunnel only when started as: <exe> /service <config>
    private static string BinaryPath(string exePath, string configPath) => $"\"{exePath}\" /service \"{configPath}\"";

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_SID_INFO
    {
        public uint dwServiceSidType;
    }

    /// <summary>
    /// CharSet.Unicode binds the W entry point, matching the string parameters.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, ServiceAccessRights desiredAccess,
        uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId,
        string dependencies, string serviceStartName, string password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
        string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
        string password, string displayName);

    /// <summary>
    /// The entry point is named explicitly because no CharSet is set; the struct holds no strings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_SID_INFO info);
}

/*
 * Declares the Service Control Manager calls, along with the access masks, control code and status
 * struct they take. A caller opens the manager with OpenSCManager, opens a service from that
 * handle with OpenService, and then starts it or sends it a control. Each nonzero handle is passed
 * to CloseServiceHandle. A zero handle or a false result means failure, and the reason can be read
 * with Marshal.GetLastWin32Error because every import sets SetLastError.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClient.Common.Helpers.WinApi
{
    /// <summary>
    /// Service Control Manager calls of advapi32 (winsvc.h). Windows only.
    /// </summary>
    public static class WinServiceNativeMethods
    {
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern nint OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern nint OpenService(nint scManager, string serviceName, ServiceAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool StartService(nint service, int numServiceArgs, string[] serviceArgs);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ControlService(nint service, ServiceControl control, out SERVICE_STATUS serviceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseServiceHandle(nint handle);
    }

    [Flags]
    public enum ScmAccessRights : uint
    {
        CreateService = 0x0002,
        ModifyBootConfig = 0x0020,
        AllAccess = 0xF003F
    }

    /// <summary>
    /// Both rights enums are flags, so rights combine with the | operator. For example, QueryStatus
    /// | Stop gives 0x0024.
    /// </summary>
    [Flags]
    public enum ServiceAccessRights : uint
    {
        QueryStatus = 0x0004,
        Start = 0x0010,
        Stop = 0x0020,
        AllAccess = 0xF01FF
    }

    public enum ServiceControl : uint
    {
        /// <summary>
        /// Sent through ControlService, which then fills SERVICE_STATUS with the state the service
        /// reports.
        /// </summary>
        Stop = 0x00000001
    }

    /// <summary>
    /// The sequential layout of seven uints, 28 bytes in all, matches the native struct field for
    /// field. dwCurrentState holds the service state after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }
}

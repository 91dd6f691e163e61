/*
 * Controls the split-tunneling kernel driver through the Windows Service Control Manager and an
 * external helper executable. InstallOrStart checks whether the driver service is registered, runs
 * the helper with "InstallOrUpdate" when it is not, and then starts the service. Every SCM
 * operation runs through ServiceCall, which opens the manager with the requested rights and passes
 * a delegate the manager handle plus a ref slot for the service handle, so both are closed
 * afterwards. InstallOrStart and Uninstall are serialized by one lock; the other public methods
 * run without it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using NLog;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Exceptions;
using WinClient.Common.Helpers.WinApi;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.SplitTunneling;

public sealed class DriverManager
{
    private static readonly Logger _logger;
    /// <summary>
    /// Taken only by InstallOrStart and Uninstall, so an install-and-start sequence cannot
    /// interleave with a tunneling shutdown.
    /// </summary>
    private readonly object _syncObject = new();

    #region Constructor

    static DriverManager()
    {
        _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        DriverServiceName = "TorneriaVPNSplitTunneling";
        // The .sys file name is the service name plus ".sys", under the drivers folder of the
        // system directory.
        DriverSystem32Path = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\drivers\" + DriverServiceName + ".sys";
    }

    #endregion

    #region Public static properties

    public static string DriverServiceName { get; }
    public static string DriverSystem32Path { get; }

    #endregion

    #region Private static fields

    private static DriverManager? _instance;

    #endregion

    #region Public static readonly properties

    /// <summary>
    /// Created on first access; the static constructor has already set the logger and names by
    /// then.
    /// </summary>
    public static DriverManager Instance => _instance ??= new DriverManager();

    #endregion

    #region Instance methods

    public bool InstallOrStart()
    {
        lock (_syncObject)
        {
            try
            {
                // Install is attempted only when the service is missing. If the helper reports
                // failure, a second check runs, so a non-zero helper exit that still registered
                // the service does not abort the start.
                if (!IsDriverInstalled())
                    if (!DriverInstall())
                        if (!IsDriverInstalled())
                        {
                            _logger.Warn("Unable to install driver");
                            return false;
                        }

                // StartDriverService counts an already running service as success, so repeated
                // calls on a started driver return true.
                if (!StartDriverService())
                {
                    _logger.Warn("Unable turn ON driver");
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                return false;
            }
        }
    }

    public bool Uninstall()
    {
        lock (_syncObject)
        {
            try
            {
                _logger.Info("SplitTunneling turning OFF");
                // Tunneling is brought down with no applications, Disabled mode and a Disconnected
                // event. A false result is only logged, and the method still returns true; only an
                // exception yields false. The driver service itself is neither stopped nor removed
                // here.
                if (!SplitTunneling.Down(new SplitTunnelSettings(Array.Empty<string>(), Array.Empty<string>(), SplitTunnelingMode.Disabled, ConnectionEvent.Disconnected)))
                    _logger.Warn("Unable turn tunneling DOWN");

                _logger.Trace("SplitTunneling has OFF successful");
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                return false;
            }
        }
    }

    public bool IsDriverInMemory()
    {
        try
        {
            // Kernel drivers are listed by GetDevices rather than GetServices. A missing entry or
            // any status other than Running gives false, and exceptions are logged as warnings and
            // also give false.
            ServiceController[] services = ServiceController.GetDevices();
            ServiceController? service = Array.Find(services, s => s.ServiceName == DriverServiceName);
            return service is { Status: ServiceControllerStatus.Running };
        }
        catch (Exception exception)
        {
            _logger.Warn(exception);
        }

        return false;
    }

    public bool IsDriverInstalled() =>
        ServiceCall(ScmAccessRights.AllAccess,
            delegate(nint manager, ref nint service)
            {
                service = WinServiceNativeMethods.OpenService
                (
                    manager,
                    DriverServiceName,
                    ServiceAccessRights.AllAccess
                );

                // Counts as installed only when a handle came back and the last error is not the
                // does-not-exist code.
                return service != IntPtr.Zero && (Win32Error)Marshal.GetLastWin32Error() != Win32Error.ServiceDoesntExists;
            }
        );

    private bool DriverInstall() =>
        StartSplitTunnelingProcess("InstallOrUpdate");

    public bool StartSplitTunnelingProcess(string arguments)
    {
        using Process process = new();

        process.StartInfo.FileName = "TorneriaVPN.VPN.SplitTunneling.exe";
        process.StartInfo.Arguments = arguments;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;

        process.Start();
        process.WaitForExit();

        // The result rests only on exit code 0. WaitForExit has no timeout, so a hung helper
        // blocks the caller. A failed Start throws to the caller.
        return process.ExitCode == 0;
    }

    public bool StartDriverService() =>
        ServiceCall(ScmAccessRights.CreateService | ScmAccessRights.ModifyBootConfig,
            delegate(nint manager, ref nint service)
            {
                service = WinServiceNativeMethods.OpenService(manager, DriverServiceName,
                    ServiceAccessRights.Start | ServiceAccessRights.Stop | ServiceAccessRights.QueryStatus);

                // This error is only logged for codes other than success and does-not-exist.
                // Whether to go on is decided by the handle check below.
                Win32Error error = (Win32Error)Marshal.GetLastWin32Error();
                switch (error)
                {
                    case Win32Error.Success:
                    case Win32Error.ServiceDoesntExists:
                        break;

                    default:
                        _logger.Trace($"Service open status {GetLastWin32Error()}");
                        break;
                }

                if (service == IntPtr.Zero)
                {
                    _logger.Trace("Driver service not found");
                    return false;
                }

                _logger.Trace("Starting driver service");
                if (!WinServiceNativeMethods.StartService(service, 0, null))
                {
                    int status = Marshal.GetLastWin32Error();
                    error = (Win32Error)status;

                    // An already running service falls through to the success log and returns
                    // true. An unsigned-driver refusal and any other code return false.
                    switch (status)
                    {
                        case (int)Win32Error.ServiceAlreadyRunning:
                            break;

                        case (int)Win32Error.DriverSignaturesNotSupported:
                            _logger.Trace("You're trying to load unsigned driver");
                            return false;

                        default:
                            _logger.Error(new SplitTunnelingException($"Unable to start driver. {error}"));
                            return false;
                    }
                }

                _logger.Trace($"Driver [{DriverServiceName}] has started successful");
                return true;
            }
        );

    public bool StopDriverService() =>
        ServiceCall(ScmAccessRights.AllAccess,
            delegate(nint manager, ref nint service)
            {
                service = WinServiceNativeMethods.OpenService
                (
                    manager,
                    DriverServiceName,
                    ServiceAccessRights.AllAccess
                );

                // A service that cannot be opened is treated as already stopped, so this returns
                // true.
                if (service == IntPtr.Zero)
                {
                    _logger.Trace("Driver not installed");
                    return true;
                }

                _logger.Trace("Turning driver down");
                if (!WinServiceNativeMethods.ControlService(service, ServiceControl.Stop, out _))
                {
                    Win32Error error = GetLastWin32Error();
                    _logger.Trace($"Turning driver down status: {error}");

                    // ServiceNotActive means the driver was already stopped and counts as success,
                    // like Success itself.
                    switch (error)
                    {
                        case Win32Error.ServiceNotActive:
                        case Win32Error.Success:
                            break;

                        default:
                            _logger.Error(new SplitTunnelingException("Unable to stop driver service", error));
                            return false;
                    }
                }

                _logger.Trace($"Driver [{DriverServiceName}] has been stopped successful");
                return true;
            }
        );

    #endregion

    #region Private static methods

    private static Win32Error GetLastWin32Error() =>
        (Win32Error)Marshal.GetLastWin32Error();

    #endregion

    #region Service calls

    /// <summary>
    /// Returns the delegate's result when the manager opens, and false when it cannot be opened or
    /// anything throws. The delegate writes the opened service handle into the ref slot, which lets
    /// the finally block close it even after an early return or exception inside the delegate.
    /// </summary>
    private static bool ServiceCall(ScmAccessRights rights, ServiceProcess action)
    {
        nint manager = IntPtr.Zero;
        nint service = IntPtr.Zero;

        try
        {
            manager = WinServiceNativeMethods.OpenSCManager(null, null, rights);
            if (manager != IntPtr.Zero)
                return action(manager, ref service);

            _logger.Error(new SplitTunnelingException("Unable open service control", GetLastWin32Error()));
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
        }
        finally
        {
            // The service handle is closed before the manager handle it was opened from. Close
            // failures are only traced.
            if (service != IntPtr.Zero)
                if (!WinServiceNativeMethods.CloseServiceHandle(service))
                    _logger.Trace($"Unable close {service} service handler");

            if (manager != IntPtr.Zero)
                if (!WinServiceNativeMethods.CloseServiceHandle(manager))
                    _logger.Trace($"Unable close {manager} manager handler");
        }

        return false;
    }

    /// <summary>
    /// The delegate receives an open manager handle and must store any service handle it opens in
    /// service, leaving closing to ServiceCall.
    /// </summary>
    private delegate bool ServiceProcess(nint manager, ref nint service);

    #endregion
}

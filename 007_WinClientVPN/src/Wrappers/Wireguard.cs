/*
 * Drives one WireGuard tunnel through a Windows service. It writes a tunnel config into the shared
 * config directory, installs or updates the service that reads it, and starts it. It then polls
 * until the named interface is up and a DNS server answers. Connect scans the service's log for a
 * forwarding/weak-host warning and tears the tunnel down if it finds one. Disconnect stops the
 * service, kills the helper process and cleans the directory. CurrentState and ErrorReason carry
 * the outcome between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.VPN;
using WinClient.Common.Helpers;
using WinClient.VPN.Wrappers.Helpers;

namespace WinClient.VPN.Wrappers;

public class Wireguard : IVPN
{
    public static readonly string WireguardServiceProcessName = "WinClient.Wireguard.Service";
    private readonly string _logFilePath;
    private readonly string _publicKey;
    private readonly string _privateKey;
    private readonly string _endpoint;
    private readonly string _clientAddress;
    private readonly string _staleSessionTimeout;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private readonly string _wireguardServiceFilePath = Path.Combine(AboutApp.ExeFolder, $"{WireguardServiceProcessName}.exe");
    /// <summary>
    /// Set once per process; reading ConfigDirectory here also creates the folder, as a side effect
    /// of its getter.
    /// </summary>
    public static readonly string ConfigFilePath = Path.Combine(ConfigDirectory, $"{VPNNAME}.conf");
    /// <summary>
    /// Looks in the driver store for an installed WireGuard driver package folder. Returns true
    /// when the store folder is absent or the lookup throws, so only a present store with no match
    /// gives false.
    /// </summary>
    public bool CheckExist()
    {
        try
        {
            var systemRootPath = Path.Combine($"{Environment.SystemDirectory}", @"DriverStore\FileRepository");
            if (Directory.Exists(systemRootPath))
            {
                var driverDirectories = Directory.GetDirectories(systemRootPath, "WIREGUARD.inf*");
                return driverDirectories.Length > 0;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        return true;
    }
    public VPNState CurrentState { get; private set; }
    public ErrorReason ErrorReason { get; set; } = ErrorReason.None;
    public bool IsError => ErrorReason != ErrorReason.None;

    private static string ConfigDirectory => Helpers.ConfigDirectory.Path;

    /// <summary>
    /// Used as the config file name and as the interface name that CheckIsConnected looks for.
    /// </summary>
    public static string VPNNAME => "TorneriaVPN_Wireguard";

    public Wireguard()
    {
        // Binary ring log written by the service and read by ReadWireguardData; its .bin extension
        // means Clean deletes it too.
        _logFilePath = Path.Combine(ConfigDirectory, "wgdata.bin");
    }

    public Wireguard(string publicKey, string privateKey, string endpoint, string clientAddress, string staleSessionTimeout) : this()
    {
        _publicKey = publicKey;
        _privateKey = privateKey;
        _endpoint = endpoint;
        _clientAddress = clientAddress;
        _staleSessionTimeout = staleSessionTimeout;
    }

    /// <summary>
    /// Connected only means an interface with the tunnel name is operationally Up; traffic and DNS
    /// are not checked.
    /// </summary>
    public async Task<bool> CheckIsConnected()
    {
        var allInterfaces = await ApplicationNetwork.GetAllNetworkInterfacesAsync(false).ConfigureAwait(false);
        return allInterfaces.Any(x =>
            string.Equals(x.Name, VPNNAME, StringComparison.OrdinalIgnoreCase)
            && x.OperationalStatus == OperationalStatus.Up
        );
    }

    /// <summary>
    /// Pings at most two hosts with a 750 ms timeout each. tries drops from 2 to 1 first, and 1 is
    /// odd, so DNS2 is tried; at 0 DNS1 is tried. Ping exceptions count as failures.
    /// </summary>
    private bool CheckDnsServersAccessible()
    {
        using (var ping = new Ping())
        {
            var tries = 2;
            do
            {
                tries--;
                try
                {
                    var host = (tries %2 == 0) ? Constants.DNS1 : Constants.DNS2;
                    var pingReply = ping.Send(host, 750);
                    if (pingReply != null && pingReply.Status == IPStatus.Success)
                        return true;
                }
                catch (Exception)
                {
                    // ignored
                }
            } while (tries > 0);
            return false;
        }
    }

    /// <summary>
    /// The old process is killed and stale files removed before the new config is written, so the
    /// service does not start on a previous session's files.
    /// </summary>
    public async Task<ConnectResult> Connect()
    {
        _logger.Trace($"[Start] Wireguard connect {_clientAddress}");
        ProcessVpnUtils.KillWireguardProcess();
        CreateConfigDirectory();
        Helpers.ConfigDirectory.Clean();
        GenerateConfigWireguard(ConfigFilePath);

        CurrentState = VPNState.Connecting;

        // Default result if InternalConnect throws; the catch leaves it in place and sets the
        // state to Error.
        var result = new ConnectResult(ErrorReason.WireguardServiceBroken);
                
        try
        {
            result = await InternalConnect().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            CurrentState = VPNState.Error;
        }
        finally
        {
            // Runs even after an exception and scans the full log (skipConnect false). A weak-host
            // warning replaces any success with a disconnect and WireguardWeakHostSend.
            if (PitfallWeakHostSend(false))
            {
                _logger.Warn("Wireguard connection failed, WeakHost or Forwarding issue has detected. Disconnecting...");
                await Disconnect().ConfigureAwait(false);
                CurrentState = VPNState.Error;
                ErrorReason = ErrorReason.WireguardWeakHostSend;
                result = new ConnectResult(ErrorReason.WireguardWeakHostSend);
                _logger.Trace("[Finished] Wireguard connect failed because of error");
            }
            else
            {
                _logger.Trace($"[Finished] Wireguard connect {(result.IsConnected ? "successful" : "failed")}");
            }
        }

        // Every outcome other than Connected, including the weak-host path, kills the helper and
        // deletes the written config and log files.
        if (CurrentState != VPNState.Connected)
        {
            ProcessVpnUtils.KillWireguardProcess();
            Helpers.ConfigDirectory.Clean();
        }

        // ErrorReason is only overwritten on failure; a successful connect leaves an earlier value
        // untouched.
        if (!result.IsConnected)
        {
            ErrorReason = result.ErrorReason;
        }

        return result;
    }

    /// <summary>
    /// First polls every 50 ms, with no time limit, until the service leaves StartPending. It then
    /// makes up to three checks 500 ms apart. Each check needs the service Running, otherwise it
    /// fails at once, plus the interface Up and a DNS reply.
    /// </summary>
    private async Task<ConnectResult> InternalConnect()
    {
        var isDnsAccessible = false;
        if (ServiceInstallStart(out var service))
        {
            while (true)
            {
                if (GetFreshServiceStatus(service) != ServiceControllerStatus.StartPending)
                    break;
                await Task.Delay(50).ConfigureAwait(false);
            }

            var checkTry = 0;
            while (checkTry < 3)
            {
                var status = GetFreshServiceStatus(service);
                if (status != ServiceControllerStatus.Running)
                {
                    _logger.Trace($"[Wireguard] Start failed, the status [{status}]");
                    CurrentState = VPNState.Error;
                    return new ConnectResult(ErrorReason.WireguardServiceBroken);
                }
                var isConnected = await CheckIsConnected().ConfigureAwait(false);
                if (isConnected)
                {
                    isDnsAccessible = CheckDnsServersAccessible();
                    if (isDnsAccessible)
                    {
                        CurrentState = VPNState.Connected;
                        return ConnectResult.Success;
                    }
                }
                _logger.Trace($"[Wireguard] check connection try #{++checkTry}. Connected: {isConnected} isDnsAccessible: {isDnsAccessible}");
                await Task.Delay(500).ConfigureAwait(false);
            }
        }
        // Reached when install or start failed, or when all three checks missed. A null service
        // means no controller was obtained.
        var serviceStatus = (service != null)
            ? $"Service: [{GetFreshServiceStatus(service)}]": "[Service not installed]";
        _logger.Warn($"[Error] Wireguard startup service failed, connection unusable. {serviceStatus}");
        CurrentState = VPNState.Error;
        return new ConnectResult(ErrorReason.WireguardServiceBroken);
    }

    /// <summary>
    /// True when the log contains the forwarding/weak-host send warning; a missing or unreadable
    /// log counts as no warning.
    /// </summary>
    private bool PitfallWeakHostSend(bool skipConnect)
    {
        var logInfo = ReadWireguardData(skipConnect) ?? string.Empty;
        return logInfo.Contains("Forwarding/WeakHostSend enabled");
    }

    public bool CreateDevice()
    {
        return true;
    }

    public bool DeleteDevice()
    {
        _logger.Warn("Delete device");
        return true;
    }

    /// <summary>
    /// Returns true without touching the service when the interface is not up or the service is not
    /// registered. Otherwise it stops the service and waits up to 10 s for Stopped. The finally
    /// block runs on every path, including the early returns.
    /// </summary>
    public async Task<bool> Disconnect()
    {
        try
        {
            _logger.Info("[Started] Wireguard disconnect");
            var isConnected = await CheckIsConnected().ConfigureAwait(false);
            if (!isConnected)
                return true;

            var serviceFound = ServiceExists(Helpers.Wireguard.WireguardService.ServiceName, out var service);
            if (!serviceFound)
                return true;

            CurrentState = VPNState.Disconnecting;
            if (GetFreshServiceStatus(service) == ServiceControllerStatus.Running)
            {
                service.Stop();
                try
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // Not stopped in time: the status check below reports it.
                }
            }

            if (GetFreshServiceStatus(service) == ServiceControllerStatus.Stopped)
            {
                CurrentState = VPNState.Disconnected;
                return true;
            }

            _logger.Warn("Unable to stop service, current service status: " + GetFreshServiceStatus(service));
            CurrentState = VPNState.Error;
            return false;
        }
        finally
        {
            ProcessVpnUtils.KillWireguardProcess();
            ReadWireguardData(true);
            Helpers.ConfigDirectory.Clean();
            _logger.Info("[Finished] Wireguard disconnect");
        }
    }

    /// <summary>
    /// On first use it registers the service, which needs admin rights. Otherwise it repoints the
    /// existing service at the current executable and config; a failed update is only logged and
    /// the service is still started. Any exception gives false with service set to null.
    /// </summary>
    private bool ServiceInstallStart(out ServiceController service)
    {
        try
        {
            var serviceExists = ServiceExists(Helpers.Wireguard.WireguardService.ServiceName, out service);
            if (!serviceExists)
            {
                // Create service for the first time, require admin rights
                var ok = Helpers.Wireguard.WireguardService.Add(_wireguardServiceFilePath, ConfigFilePath, out var errorCode);
                if (!ok)
                {
                    _logger.Warn("Unable add service, errorCode: " + errorCode);
                    return false;
                }

                var foundService = ServiceExists(Helpers.Wireguard.WireguardService.ServiceName, out service);
                if (!foundService)
                {
                    _logger.Warn($"Unable to create service {Helpers.Wireguard.WireguardService.ServiceName}");
                    return false;
                }
            }
            else
            {
                if (!Helpers.Wireguard.WireguardService.Update(service.ServiceHandle.DangerousGetHandle(),
                        _wireguardServiceFilePath,
                        ConfigFilePath))
                {
                    _logger.Warn($"Unable to update connect service");
                }
            }

            _logger.Info("Starting service...");
            service.Start();
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            service = null;
            return false;
        }
    }

    /// <summary>
    /// Returns the service log with a header line, or an empty string when the file is absent or
    /// reading fails. With skipConnect, only lines after the first "Startup complete" are kept: [a,
    /// "Startup complete", b] yields b. Without that marker all lines stay.
    /// </summary>
    private string ReadWireguardData(bool skipConnect)
    {
        try
        {
            if (File.Exists(_logFilePath))
            {
                _logFilePath.ReplacePermissionsToAllowAllUsers();
                var ringLogger = new Helpers.Wireguard.RingLogger(_logFilePath);
                List<string> lines;
                try
                {
                    lines = ringLogger.ReadLines();
                }
                finally
                {
                    ringLogger.Close();
                }
                if (skipConnect)
                {
                    var connectedIndex = lines.FindIndex(line => line.Contains("Startup complete"));
                    if (connectedIndex > -1) lines = lines.Skip(connectedIndex + 1).ToList();
                }

                return "Last session Wireguard log:" + Environment.NewLine + string.Join(Environment.NewLine, lines.Where(CheckLogLine)) + Environment.NewLine;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// Keeps every line that has neither "started" nor "stopped". Lines that do are dropped only
    /// for the encryption, decryption and handshake worker routines, so "Routine: encryption worker
    /// 3 - started" is removed.
    /// </summary>
    private static bool CheckLogLine(string logLine)
    {
        var hasKeywords = logLine.Contains("started") || logLine.Contains("stopped");
        if (!hasKeywords)
            return true;

        // low-noise filters
        var isEncryptionWorker = logLine.Contains("Routine: encryption worker") & hasKeywords;
        var isDecryptionWorker = logLine.Contains("Routine: decryption worker") & hasKeywords;
        var isHandshakeWorker = logLine.Contains("Routine: handshake worker") & hasKeywords;
            
        return !(isEncryptionWorker|isDecryptionWorker|isHandshakeWorker);
    }

    /// <summary>
    /// Creates and restricts the folder only when it is absent; failures are logged and Connect
    /// carries on.
    /// </summary>
    private void CreateConfigDirectory()
    {
        try
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
                ConfigDirectory.RestrictToAdministrators();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Scans all installed services for an exact, case-sensitive name match; service is null when
    /// none matches.
    /// </summary>
    private static bool ServiceExists(string serviceName, out ServiceController service)
    {
        service = Array.Find(ServiceController.GetServices(), s => s.ServiceName == serviceName);
        return service != null;
    }

    /// <summary>
    /// ServiceController caches Status, so Refresh is called before each read. A null controller
    /// reads as Stopped.
    /// </summary>
    private static ServiceControllerStatus GetFreshServiceStatus(ServiceController service)
    {
        if (service == null)
            return ServiceControllerStatus.Stopped;
        service.Refresh();
        return service.Status;
    }

    /// <summary>
    /// Overwrites the config file with a complete tunnel definition. Address is a single host
    /// (/32). AllowedIPs splits IPv4 and IPv6 into two halves each, which together cover every
    /// address, so all traffic is routed into the tunnel. Lines are joined with a bare newline and
    /// written as UTF-8 without a byte-order mark.
    /// </summary>
    private void GenerateConfigWireguard(string filename)
    {
            
        var lines = new System.Collections.Generic.List<string>
        {
            "[Interface]",
            $"PrivateKey = {_privateKey}",
            $"Address = {_clientAddress}/32",
            $"DNS = {Constants.DNS1},{Constants.DNS2}",
            "",
            "[Peer]",
            $"PublicKey = {_publicKey}",
            "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1",
            $"Endpoint = {_endpoint}",
            $"PersistentKeepalive = {_staleSessionTimeout}"
        };
        var content = string.Join("\n", lines);
        File.WriteAllBytes(filename, Encoding.UTF8.GetBytes(content));
        _logger.Trace($"Config has updated " + ConfigFilePath);
    }

    public IVPNInfo GetInfo()
    {
        return new WireguardVPNInfo();
    }
}

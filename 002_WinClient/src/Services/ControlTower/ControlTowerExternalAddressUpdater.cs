/*
 * Keeps the customer's public IP address registered with the backend for Control Tower customers
 * while the VPN is disconnected. A successful login starts a five-minute timer, but only if the
 * customer has Control Tower, and a logout stops it. Each tick stops the timer, runs
 * UpdateExternalAddress, then starts the timer again, so ticks never overlap. An update reads the
 * DNS status, or uses the one passed in, and reports it to Snowplow. When DNS is set but the user
 * is not authorized, it looks up the public IP and sends it with a device ID. That ID is built
 * once from registry values and then cached.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities.ControlTower;
using WinClient.Common.Entities.Customer;
using WinClient.Messages;
using WinClient.Providers;
using WinClient.Services.Snowplow;
using WinClient.Services.VPN;
using WinClient.VPN;

namespace WinClient.Services.ControlTower;

public class ControlTowerExternalAddressUpdater : IDisposable
{
    private readonly IBackendSynchronousRequestsService _backendService;
    private readonly CustomerInfoProvider _customerInfo;
    private readonly IServiceVPN _serviceVpn;
    private readonly ISnowplowService _snowplowService;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private readonly object _syncObject = new();
    /// <summary>
    /// Cache for GetDeviceId. It stays null or empty until the first call builds the ID.
    /// </summary>
    private string _deviceId;
    private Timer _timerDnsChecker;
    /// <summary>
    /// Set for the whole run of UpdateExternalAddress, so a call made while another is running
    /// returns at once without doing anything.
    /// </summary>
    private bool _updatingExternalAddress;

    public ControlTowerExternalAddressUpdater(
        IBackendSynchronousRequestsService backendService,
        CustomerInfoProvider customerInfo,
        IServiceVPN serviceVpn,
        ISnowplowService snowplowService)
    {
        _backendService = backendService;
        _customerInfo = customerInfo;
        _serviceVpn = serviceVpn;
        _snowplowService = snowplowService;
        WeakReferenceMessenger.Default.Register<LogoutMessage>(this, (_, _) => StopUpdate());
        // The login handler goes through the same HasControlTower gate that StartUpdate applies,
        // so customers without Control Tower never get a running timer.
        WeakReferenceMessenger.Default.Register<LoginSuccessInitFinishedMessage>(this, async (_, _) =>
        {
            if (!_customerInfo.HasControlTower())
            {
                return;
            }

            StartUpdate();
        });
        // The interval is 5 minutes, which is 300000 ms. The timer is created stopped and only
        // starts once a LoginSuccessInitFinishedMessage arrives.
        _timerDnsChecker = new Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
        _timerDnsChecker.Elapsed += DnsCheckHandler;
    }

    private void StopUpdate()
    {
        lock (_syncObject)
        {
            // Uses the null-conditional call because Dispose sets the timer to null. After
            // disposal, starting and stopping have no effect.
            _timerDnsChecker?.Stop();
        }
    }

    private void StartUpdate()
    {
        if (!_customerInfo.HasControlTower())
        {
            return;
        }

        lock (_syncObject)
        {
            _timerDnsChecker?.Start();
        }
    }

    /// <summary>
    /// Stopping first keeps the timer from firing again while the await is pending. The finally
    /// block restarts it, so the next tick comes a full interval after this update ends. It
    /// restarts only if the customer still has Control Tower.
    /// </summary>
    private async void DnsCheckHandler(object sender, ElapsedEventArgs e)
    {
        try
        {
            StopUpdate();
            await UpdateExternalAddress();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
        finally
        {
            StartUpdate();
        }
    }

    /// <summary>
    /// A caller that already holds a DnsStatus can pass it in to skip the GetDnsSettings request.
    /// </summary>
    public async Task UpdateExternalAddress(DnsStatus status = null)
    {
        if (_updatingExternalAddress)
        {
            return;
        }

        _updatingExternalAddress = true;
        try
        {
            if (!_customerInfo.HasControlTower())
            {
                return;
            }

            // Any state other than Disconnected, including connecting states, ends the update with
            // nothing sent.
            if (_serviceVpn.CurrentState != VPNState.Disconnected)
            {
                return;
            }

            var dnsStatus = status ?? await _backendService.GetDnsSettings().ConfigureAwait(false);
            if (dnsStatus is null)
            {
                return;
            }

            // Because of the Disconnected check above, the VPN argument here always evaluates to
            // "off".
            _snowplowService.TrackControlTower("CTCheckEvent", dnsStatus.DnsSet ? "ok" : "fail", _serviceVpn.CurrentState == VPNState.Connected ? "on" : "off");

            // For example, DnsSet true with UserAuthorized false sends the IP. DnsSet false is
            // only tracked, and nothing is sent.
            if (dnsStatus.DnsSet && !dnsStatus.UserAuthorized)
            {
                _logger.Trace("[Control Tower] Updating DNS external address");
                var ipGeo = await _backendService.IpGeo().ConfigureAwait(false);
                if (ipGeo is null || string.IsNullOrEmpty(ipGeo.Ip))
                {
                    return;
                }

                // A failed update is only logged. The next try comes on the next timer tick.
                if (!await _backendService.UpdateCustomerExternalAddress(GetDeviceId(), ipGeo.Ip).ConfigureAwait(false))
                {
                    _logger.Warn("Customer external address update has failed");
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
        finally
        {
            // Clearing the flag in finally means an early return or an exception cannot leave it
            // set, which would block every later update.
            _updatingExternalAddress = false;
        }
    }

    private string GetDeviceId()
    {
        // Opens HKLM with the view that matches the OS bitness, so a 32-bit process on 64-bit
        // Windows reads the 64-bit keys rather than the redirected ones.
        static RegistryKey GetLocalMachineKey() =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment
                .Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        string GetWindowsInstallationGuid()
        {
            try
            {
                using var machine = GetLocalMachineKey();
                using var subKey = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Returns null when the key or the value is missing. Registry errors are logged
                // and also give null, which lets the fallback chain below continue.
                return subKey?.GetValue("MachineGuid")?.ToString();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return null;
        }

        string GetWindowsProductKeyGuid()
        {
            try
            {
                using var machine = GetLocalMachineKey();
                using var subKey = machine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
                return subKey?.GetValue("ProductId")?.ToString();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return null;
        }

        if (!string.IsNullOrEmpty(_deviceId))
        {
            return _deviceId;
        }

        // Fallback order is MachineGuid, then ProductId, then the literal "Unknown".
        var deviceUid = GetWindowsInstallationGuid() ?? GetWindowsProductKeyGuid() ?? "Unknown";

        // If neither registry value can be read, the result is, for example,
        // "windows-10.0.19045.0-Unknown". The result is cached for later calls.
        return _deviceId = $"windows-{Environment.OSVersion.Version}-{deviceUid}";
    }

    public void Dispose()
    {
        // Shares the lock with StartUpdate and StopUpdate, so a start or stop cannot run while the
        // timer is being disposed and set to null.
        lock (_syncObject)
        {
            _timerDnsChecker?.Dispose();
            _timerDnsChecker = null;
        }
    }
}

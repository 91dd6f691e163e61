/*
 * Switches split tunneling on or off as the VPN connects or disconnects. ChangeState decides from
 * the event, the VPN state and the configuration whether tunneling should be up. With
 * administrator rights it applies the filters directly through the split tunneling manager.
 * Otherwise it builds a message from the cached app and website lists and sends it through the
 * pipe client to the system service. Both paths read the same cache and add this process to the
 * app list in smart-exclude mode, and Dispose sends a final disconnected change and waits for it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;
using WinClient.SplitTunneling;
using WinClient.SplitTunneling.Data;
using WinClient.VPN;

using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;
using WinClient.Helpers.Pipe;
using WinClient.Models.Caches;
using WinClient.Services.VPN;

namespace WinClient.Services.SplitTunneling
{
    public sealed class SplitTunnelingService : ISplitTunnelingService, IDisposable
    {
        private readonly IConfig _config;
        private readonly SplitTunnelingCache _splitTunnelingSettings;
        private readonly IPipeClient _pipeClient;
        private readonly IPipeServer _pipeServer;
        private readonly IServiceVPN _serviceVpn;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public SplitTunnelingService(IConfig config,
                                     SplitTunnelingCache splitTunnelingSettings,
                                     IPipeClient pipeClient,
                                     IPipeServer pipeServer,
                                     IServiceVPN serviceVpn)
        {
            _config = config;
            _splitTunnelingSettings = splitTunnelingSettings;
            _pipeClient = pipeClient;
            _pipeServer = pipeServer;
            _serviceVpn = serviceVpn;
        }

        /// <summary>
        /// Returns true if VPN is connected.
        /// </summary>
        private bool IsConnected => _serviceVpn.CurrentState == VPNState.Connected;

        /// <summary>
        /// Changes split tunneling state.
        /// </summary>
        /// <param name="connectionEvent">Connection event.</param>
        /// <returns></returns>
        public async Task<bool> ChangeState(ConnectionEvent connectionEvent)
        {
            // Example: a Connected event that arrives while the VPN is still connecting returns
            // true at once and changes nothing.
            if (IgnoreChangeState(connectionEvent))
            {
                return true;
            }

            try
            {
                // As administrator the filters are set in this process, otherwise by the service.
                if (AboutRights.IsAdministrator)
                {
                    // The settings carry the event but no enabled flag, so whether the filters go
                    // up or down is decided separately, and the manager's result is returned as it
                    // is.
                    var settings = GetSettings(connectionEvent);
                    return GetSplitTunnelingState(connectionEvent)
                        ? SplitTunnelingManager.Up(settings)
                        : SplitTunnelingManager.Down(settings);
                }

                // A non-administrator cannot apply the change without the service, so this reports
                // failure instead of sending.
                if (!SystemServiceHelper.IsRunning("CalroNex.Service"))
                {
                    _logger.Warn("Service is not running, split tunneling is not changed");
                    return false;
                }

                // Cancellation is signalled to any earlier send that still holds the old source,
                // and a new source is made for this send, so only the latest state change is
                // pursued.
                _pipeServer.TokenSource?.Cancel();
                _pipeServer.TokenSource = new CancellationTokenSource();

                await _pipeClient.Send(GetSplitSettingsMessage(connectionEvent), _pipeServer.TokenSource).ConfigureAwait(false);
                // True here only means that the message was sent, not that the service applied it.
                return true;
            }
            catch (Exception e)
            {
                // Any failure, local or over the pipe, is logged and reported as false instead of
                // being thrown.
                _logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Do nothing for some cases.
        /// </summary>
        /// <param name="connectionEvent"></param>
        /// <returns></returns>
        private bool IgnoreChangeState(ConnectionEvent connectionEvent)
        {
            // Nothing to split while no tunnel is up.
            return connectionEvent == ConnectionEvent.Connected && !IsConnected;
        }

        /// <summary>
        /// Returns true if split tunneling enabled otherwise returns false.
        /// </summary>
        private bool GetSplitTunnelingState(ConnectionEvent connectionEvent)
        {
            // A Disconnected event always yields false, which takes tunneling down even when it is
            // enabled in the settings.
            return _config.IsSplitTunnelingEnabled && connectionEvent == ConnectionEvent.Connected && IsConnected;
        }

        /// <summary>
        /// Returns message instance.
        /// </summary>
        private IPCMessageSplitTunneling GetSplitSettingsMessage(ConnectionEvent connectionEvent)
        {
            // IsEnabled uses the same rule as the local path, so the service receives the
            // up-or-down decision already made.
            var message = new IPCMessageSplitTunneling
            {
                IsEnabled = GetSplitTunnelingState(connectionEvent),
                TunnelMode = _config.TunnelMode,
                ConnectionEvent = connectionEvent,
            };

            _splitTunnelingSettings.Execute(settings =>
            {
                message.Apps = GetApplications(settings.UserSelectedApps?.ToArray());
                // A null website list is sent as empty, like a null app list.
                message.Websites = settings.UserSelectedWebsites?.ToArray() ?? Array.Empty<string>();
            });

            return message;
        }

        private string[] GetApplications(string[] appPaths)
        {
            // A null list from the cache becomes an empty one, so callers always get an array.
            appPaths ??= Array.Empty<string>();

            // Adding application itself to bypass tunnel.
            if (_config.IsSplitTunnelingEnabled && _config.TunnelMode == SplitTunnelingMode.SmartExclude)
            {
                var applicationPath = ProcessHelper.GetProcessFilePath((uint)global::System.Diagnostics.Process.GetCurrentProcess().Id);
                // Union also drops duplicates. For example, "a.exe", "a.exe" plus this process
                // path gives two entries, and the path is not added twice if the user already
                // chose it.
                appPaths = appPaths.Union(new[] { applicationPath }).ToArray();
            }

            return appPaths;
        }

        private SplitTunnelSettings GetSettings(ConnectionEvent connectionEvent)
        {
            var appPaths = Array.Empty<string>();
            var websites = Array.Empty<string>();

            _splitTunnelingSettings.Execute(settings =>
            {
                appPaths = GetApplications(settings.UserSelectedApps?.ToArray());
                // Websites keep the empty default when the cache holds no list.
                websites = settings.UserSelectedWebsites?.ToArray() ?? websites;
            });

            return new SplitTunnelSettings(appPaths, websites, _config.TunnelMode, connectionEvent);
        }

        public void Dispose()
        {
            ChangeState(ConnectionEvent.Disconnected).Wait();
        }
    }
}

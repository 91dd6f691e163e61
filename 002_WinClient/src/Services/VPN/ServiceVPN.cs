/*
 * Drives the VPN connection lifecycle. Connect first tears down any existing tunnel and checks
 * disk space and stored credentials. It then uses IKEv2, WireGuard or OpenVPN, or an automatic
 * loop that tries protocols in priority order until one reaches Connected. When the process runs
 * as administrator, each protocol path drives a wrapper object directly; otherwise it sends an IPC
 * message through the pipe client to a background Windows service and reads the outcome back from
 * the pipe server. The single _vpnWrapper field is shared by every path: connect helpers store the
 * active wrapper, while disconnect and adapter-removal helpers overwrite it with probe wrappers
 * and leave it null. All state changes go through the CurrentState setter, which notifies the
 * current NetworkConnection and raises StateChanged only when the value actually changes.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using WinClient.API;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.VPN;
using WinClient.Common.Enums;
using WinClient.Common.Exceptions;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;
using WinClient.Common.InterProcess;
using WinClient.Helpers;
using WinClient.Helpers.Pipe;
using WinClient.Messages;
using WinClient.Providers;
using WinClient.Resources;
using WinClient.Services.KillSwitch;
using WinClient.Services.TrayApp;
using WinClient.ThreadExecuters;
using WinClient.VPN;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers;
using WinClient.VPN.Wrappers.Helpers.IKEv2;
using WinClient.VPN.Wrappers.Helpers.Wireguard;
using WinClient.View;

namespace WinClient.Services.VPN
{
    public class ServiceVPN : IServiceVPN, IDisposable
    {
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        
        /// <summary>
        /// Fixed at construction and passed to every OpenVPN wrapper and IPC message, so connect,
        /// disconnect and adapter removal all address the same management port.
        /// </summary>
        private readonly int _openVpnManagementPort;
        /// <summary>
        /// Holds whichever wrapper the last step created. Disconnect and removal helpers replace it
        /// with throwaway probes and leave it null, so after DisconnectInternal no live wrapper is
        /// held and Dispose has nothing to disconnect.
        /// </summary>
        private IVPN? _vpnWrapper;
        /// <summary>
        /// Recreated with the adapter name of the protocol being connected. It is told about
        /// Connected, Disconnected and Error transitions and supplies GetConnectionInfo.
        /// </summary>
        private NetworkConnection? _networkConnection;
        private VPNState _currentState;
        /// <summary>
        /// Lazy cache for DownloadMessage, filled on first read.
        /// </summary>
        private string _downloadMessage;

        private readonly IConfig _config;
        private readonly IPipeServer _pipeServer;
        private readonly IPipeClient _pipeClient;
        private readonly IWindowHelper _windowHelper;
        private readonly CustomerInfoProvider _customerInfo;
        private readonly WireguardIntegration _wireguardIntegration;
        private readonly IServiceKillSwitch _serviceKillSwitch;

        /// <summary>
        /// Raised after every real state change, including Connecting and Disconnecting, which
        /// NetworkConnection never hears about.
        /// </summary>
        public event EventHandler<EventArgs>? StateChanged;
        
        public string DownloadMessage
        {
            get
            {
                if (!string.IsNullOrEmpty(_downloadMessage))
                {
                    return _downloadMessage;
                }
                
                // Picks one of two download links by operating system bitness and formats them
                // into the localized text; the result is cached, so later reads skip this step.
                var websiteUrlKb3146706 = Environment.Is64BitOperatingSystem ? 
                    "[KB3146706](https://www.microsoft.com/en-us/download/details.aspx?id=51895)"
                    : "[KB3146706](https://www.microsoft.com/en-us/download/details.aspx?id=51905)";
                
                return _downloadMessage = string.Format(Localization.Windows7RequiredSecurityUpdateToGetWireguardWorking, websiteUrlKb3146706, "[support site](https://support.calronex.com/home/)");
            }
        }
        
        public VPNState CurrentState
        {
            get => _currentState;
            // Private, so every state change flows through CurrentStatusChanged; assigning the
            // value already held raises nothing.
            private set
            {
                var previousState = _currentState;
                _currentState = value;
                CurrentStatusChanged(previousState, value);
            }
        }

        /// <summary>
        /// Set by protocol paths and by the pipe server's reported reason; Connect only fills it in
        /// when it is still None after a failure.
        /// </summary>
        public Common.Entities.ErrorReason ErrorReason { get; set; }

        public IVPNInfo CurrentVPNInfo
        {
            get
            {
                // Info comes from the wrapper only while Connected; any other state, or no
                // wrapper, yields a placeholder object.
                if (CurrentState != VPNState.Connected || _vpnWrapper == null)
                {
                    return new VPNInfoWithoutVPN();
                }

                return _vpnWrapper.GetInfo();
            }
        }
        
        /// <summary>
        /// Set from the server only after a successful connect and cleared to an empty string by
        /// Disconnect.
        /// </summary>
        public string? CurrentVpnServerCity { get; set; }

        public ServiceVPN(IConfig config, IPipeClient pipeClient, IPipeServer pipeServer, IManagementPort managementPort, IWindowHelper windowHelper, CustomerInfoProvider customerInfo, WireguardIntegration wireguardIntegration, IServiceKillSwitch serviceKillSwitch) 
        {
            _serviceKillSwitch = serviceKillSwitch;
            _config = config;
            _pipeClient = pipeClient;
            _pipeServer = pipeServer;
            _windowHelper = windowHelper;
            _wireguardIntegration = wireguardIntegration;
            _customerInfo = customerInfo;

            // Falls back to a fixed port when no management-port generator is supplied.
            _openVpnManagementPort = managementPort?.Generate ?? 34516;

            ErrorReason = Common.Entities.ErrorReason.None;
        }

        /// <summary>
        /// Throws HddSpaceEmptyException when disk space is low and OperationCanceledException when
        /// reconnectToken is cancelled. Missing credentials end quietly in Disconnected after a
        /// login request is sent.
        /// </summary>
        public async Task Connect(VpnServer vpnServer, CancellationToken reconnectToken)
        {
            _logger.Trace($"Start connect: to {_config.VPNType}");
            CurrentState = VPNState.Connecting;

            // Tears down every protocol first so a previous tunnel cannot survive into the new
            // attempt; failures inside are logged, not thrown.
            await DisconnectInternal().ConfigureAwait(false);
            // Sets Disconnected before throwing, so the state is not left at Connecting when the
            // drive lacks space.
            CheckHddSpace();
            
            if (!CheckUserAccount())
            {
                CurrentState = VPNState.Disconnected;
                return;
            }

            // Automatic and any unlisted VPNType share the priority loop; the OpenVPN case takes
            // protocol, port and scramble flag from configuration.
            switch (_config.VPNType)
            {
                case VPNType.IKEv2:
                    await ConnectToIKEv2(vpnServer).ConfigureAwait(false);
                    break;
                case VPNType.Wireguard:
                    await ConnectToWireGuard(vpnServer).ConfigureAwait(false);
                    break;
                case VPNType.OpenVPN:
                    await ConnectToOpenVpn(vpnServer, _config.OpenVPNProtocol, _config.OpenVPNPort, _config.OpenVPNScramble).ConfigureAwait(false);
                    break;
                case VPNType.Automatic:
                default:
                    await ConnectToAutomatic(vpnServer, reconnectToken).ConfigureAwait(false);
                    break;
            }

            // Cancellation is honoured only after the protocol attempt returns. Any tunnel that
            // came up is torn down and the state reset before OperationCanceledException reaches
            // the caller.
            if (reconnectToken.IsCancellationRequested)
            {
                _logger.Trace("Break reconnect by customer");

                await DisconnectInternal().ConfigureAwait(false);
                CurrentState = VPNState.Disconnected;
                reconnectToken.ThrowIfCancellationRequested();
            }
            
            // Anything short of Connected, including a Connecting left behind by skipped automatic
            // attempts, is reported as Error.
            if (CurrentState == VPNState.Connected)
            {
                CurrentVpnServerCity = vpnServer.City;

                WeakReferenceMessenger.Default.Send(new ConnectSuccessMessage());
            }
            else
            {
                CurrentState = VPNState.Error;
            }

            // A reason already set by a protocol path is kept; only None is replaced by
            // Misconfigured.
            if (CurrentState == VPNState.Error && ErrorReason == Common.Entities.ErrorReason.None)
            {
                ErrorReason = Common.Entities.ErrorReason.Misconfigured;
            }
        }

        /// <summary>
        /// Asks the current wrapper; returns false when none is held or the check throws.
        /// </summary>
        public async Task<bool> IsConnected()
        {
            _logger.Info("Check Is Connected");

            try
            {
                var isConnected = false;
                
                if (_vpnWrapper != null)
                {
                    isConnected = await _vpnWrapper.CheckIsConnected();
                }

                return isConnected;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Returns early only when the state is already Disconnecting or Disconnected and no
        /// wrapper is held; otherwise teardown runs again. The result is always true, even when
        /// teardown throws, because errors are only logged.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            try
            {
                if (CurrentState == VPNState.Disconnecting || CurrentState == VPNState.Disconnected)
                {
                    if (_vpnWrapper == null)
                    {
                        return true;
                    }
                }
                
                CurrentState = VPNState.Disconnecting;

                await DisconnectInternal().ConfigureAwait(false);
                
                CurrentState = VPNState.Disconnected;

                CurrentVpnServerCity = string.Empty;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            
            return true;
        }

        /// <summary>
        /// Runs teardown without setting Disconnecting or Disconnected itself and without clearing
        /// the city; exceptions are logged.
        /// </summary>
        public async Task ForceDisconnect()
        {
            try
            {
                await DisconnectInternal().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// IKEv2 removal runs before OpenVPN removal; each helper logs its own errors, so a failure
        /// in the first does not stop the second.
        /// </summary>
        public async Task RemoveAdapters()
        {
            _logger.Info("RemoveAdapters");

            await RemoveAdapterIKEv2().ConfigureAwait(false);
            await RemoveAdapterOpenVpn().ConfigureAwait(false);
        }

        public ConnectionInfo GetConnectionInfo()
        {
            // Returns connection details only while Connected and a NetworkConnection exists;
            // otherwise it returns ConnectionInfo.Empty.
            if (CurrentState == VPNState.Connected)
            {
                return _networkConnection?.GetConnectionInfo() ?? ConnectionInfo.Empty;
            }
            
            return ConnectionInfo.Empty;
        }

        /// <summary>
        /// Only real transitions are forwarded. NetworkConnection hears about Connected,
        /// Disconnected and Error, while Connecting and Disconnecting reach only StateChanged
        /// subscribers.
        /// </summary>
        private void CurrentStatusChanged(VPNState previousState, VPNState newState)
        {
            if (previousState == newState)
            {
                return;
            }

            if (newState == VPNState.Connected)
            {
                _networkConnection?.Connected();
            }
            else if (newState == VPNState.Disconnected || newState == VPNState.Error)
            {
                _networkConnection?.Disconnected();
            }

            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows a message box before throwing, so the user sees the dialog and the caller also
        /// gets HddSpaceEmptyException.
        /// </summary>
        private void CheckHddSpace()
        {
            if (!HardDriveUtils.HasVpnDriveFreeSpace())
            {
                _logger.Warn(Localization.NotEnoughDiskSpace);
                _windowHelper.Message(Localization.NotEnoughDiskSpace, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Information);

                CurrentState = VPNState.Disconnected;
                throw new HddSpaceEmptyException(Localization.NotEnoughDiskSpace);
            }
        }

        private bool CheckUserAccount()
        {
            // Username, Password and AccessToken must all be non-empty; otherwise a LoginMessage
            // asks the UI to sign in and Connect stops.
            if (_config == null || String.IsNullOrEmpty(_config.Username) || string.IsNullOrEmpty(_config.Password) || string.IsNullOrEmpty(_config.AccessToken))
            {
                _logger.Warn("In ConnectExecute is null username or password!!!");
                WeakReferenceMessenger.Default.Send(new LoginMessage());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the IKEEXT Windows service is missing or disabled. An exception
        /// while querying it is logged and treated as success.
        /// </summary>
        private bool CheckIKEv2()
        {
            try
            {
                if (!SystemServiceHelper.IsExist("IKEEXT") || SystemServiceHelper.IsDisabled("IKEEXT"))
                {
                    _logger.Warn("Service IKEEXT not exist OR disabled");
                    ShowConnectionMessage(string.Format(Localization.NoNeedToIkev2Service, "CalroNex"), Localization.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return true;
        }

        /// <summary>
        /// Uses the customer's Windows priority list when it has at least one entry, otherwise the
        /// built-in default list. Each non-empty entry is tried in turn until one leaves
        /// CurrentState at Connected. Cancellation stops the loop between attempts, and any
        /// exception ends the loop and is logged, leaving Connect to report Error.
        /// </summary>
        private async Task ConnectToAutomatic(VpnServer vpnServer, CancellationToken reconnectToken)
        {
            try
            {
                var protocols = new List<string>();
                protocols.AddRange(Constants.DEFAULTVPNPROTOCOLSPRIORITY);

                if (_customerInfo?.ProtocolsPriority?.Win is { Count: > 0 })
                {
                    protocols.Clear();
                    protocols.AddRange(_customerInfo.ProtocolsPriority.Win);
                }

                _logger.Trace($"Automatic. Protocols priority: {String.Join(", ", protocols)}");

                foreach (var protocol in protocols)
                {
                    if (reconnectToken.IsCancellationRequested)
                    {
                        break;
                    }
                    
                    // Empty entries are skipped without a log line.
                    if (!String.IsNullOrEmpty(protocol))
                    {
                        await ConnectToAutomaticProtocol(vpnServer, protocol).ConfigureAwait(false);

                        if (CurrentState == VPNState.Connected)
                        {
                            break;
                        }

                        _logger.Warn($"Automatic. Connection to {vpnServer.Name} over |{protocol}| FAILED");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private async Task ConnectToAutomaticProtocol(VpnServer vpnServer, string protocol)
        {
            // Case-sensitive prefix match: strings starting with IKEV2 or WIREGUARD select those
            // types, and every other string falls through to OpenVPN.
            var type = protocol.StartsWith("IKEV2") ? VPNType.IKEv2 : protocol.StartsWith("WIREGUARD") ? VPNType.Wireguard : VPNType.OpenVPN;

            _logger.Trace($"Automatic. Connecting to {vpnServer.Name} protocol: {type} (In: {protocol})");

            switch (type)
            {
                case VPNType.Wireguard:
                    await ConnectToWireGuard(vpnServer).ConfigureAwait(false);
                    break;
                case VPNType.IKEv2:
                    await ConnectToIKEv2(vpnServer).ConfigureAwait(false);
                    break;
                case VPNType.OpenVPN:
                    // Substring flags pick the OpenVPN options. For example, an entry containing
                    // both TCP and SCRAMBLE connects over TCP to port 3074 with scrambling, while
                    // one containing neither uses UDP on port 1194 without it.
                    var openVpnProtocol = protocol.Contains("TCP") ? "TCP" : "UDP";
                    var useScramble = protocol.Contains("SCRAMBLE");
                    var openVpnPort = useScramble ? "3074" : "1194";
                    await ConnectToOpenVpn(vpnServer, openVpnProtocol, openVpnPort, useScramble).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Returns early with the state unchanged if the IKEEXT check fails.
        /// </summary>
        private async Task ConnectToIKEv2(VpnServer vpnServer)
        {
            if (!CheckIKEv2())
            {
                return;
            }

            _networkConnection = new NetworkConnection(IKEv2.VPNNAME);

            // With the kill switch on, the wrapper is given the server IP instead of its name.
            var server = _config.KillSwitch ? vpnServer.IpAddress : vpnServer.Name;
            
            // Split tunneling applies only when the background service is running. The tunnel is
            // brought up without the default gateway and a route is then added, locally when
            // elevated or over IPC otherwise. Without split tunneling the tunnel takes the default
            // gateway.
            if (_config.IsSplitTunnelingEnabled && SystemServiceHelper.IsRunning("CalroNex.Service"))
            {
                if (AboutRights.IsAdministrator)
                {
                    await InternalConnectToIKEv2(server, false);

                    //Add Route
                    if (await IsConnected())
                    {
                        // The route is added only after the connection check succeeds.
                        SplitTunnelingIKEv2.AddRoute();
                    }
                }
                else
                {
                    await InternalConnectToIKEv2(server, false);

                    if (await IsConnected())
                    {
                        // A fresh wrapper replaces the one InternalConnectToIKEv2 created, with
                        // the same server and credentials and no default gateway.
                        _vpnWrapper = new IKEv2(server, _config.Username, _config.Password, false);

                        // Same pipe handshake as the other IPC paths: cancel the pending request's
                        // token, create a new source, then send.
                        _pipeServer.CurrentState = VPNState.Connecting;
                        _pipeServer.TokenSource?.Cancel();
                        _pipeServer.TokenSource = new CancellationTokenSource();

                        // Unlike the OpenVPN and WireGuard paths, CurrentState is not read back
                        // from the pipe server after this send; it keeps the value
                        // InternalConnectToIKEv2 set.
                        await _pipeClient.Send(new IPCMessageAddRouteIKEv2(), _pipeServer.TokenSource).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                await InternalConnectToIKEv2(server, true);
            }
        }

        /// <summary>
        /// defaultGateway decides whether all traffic goes through the tunnel; the wrapper's
        /// resulting state and error reason are copied onto this service.
        /// </summary>
        private async Task InternalConnectToIKEv2(string server, bool defaultGateway)
        {
            _vpnWrapper = new IKEv2(server, _config.Username, _config.Password, defaultGateway);

            await _vpnWrapper.Connect().ConfigureAwait(false);

            if (_vpnWrapper != null)
            {
                CurrentState = _vpnWrapper.CurrentState;
                ErrorReason = _vpnWrapper.ErrorReason;
            }
        }

        /// <summary>
        /// Unscrambled connections try the DCO adapter first when mode is Automatic or AllowDco is
        /// set and Windows supports DCO. If that does not reach Connected, a TAP-adapter attempt
        /// follows, carrying the server's scramble word only when scrambling is requested.
        /// </summary>
        private async Task ConnectToOpenVpn(VpnServer vpnServer, string protocol, string port, bool useScramble)
        {
            // Dco device driver attempt
            if (!useScramble)
            {
                if (_config.VPNType == VPNType.Automatic || _config.AllowDco)
                {
                    if (TunnelConfig.WindowsSupportsDco())
                    {
                        await InternalConnectToOpenVpn(vpnServer, protocol, port, true, string.Empty).ConfigureAwait(false);
                    }
                }
            }

            if (CurrentState != VPNState.Connected)
            {
                var scrambleWord = useScramble ? vpnServer.ScrambleWord : string.Empty;
                
                await InternalConnectToOpenVpn(vpnServer, protocol, port, false, scrambleWord).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates the wrapper and the adapter tracker for the chosen device and confirms a driver
        /// install if needed. It then connects in-process when elevated, or through the background
        /// service otherwise.
        /// </summary>
        private async Task InternalConnectToOpenVpn(VpnServer vpnServer, string protocol, string port, bool useDcoDevice, string scrambleWord)
        {
            var vpnAdapterName = useDcoDevice ? OpenVPN.VPNNAMEDCO : OpenVPN.VPNNAMETAP;
            
            _networkConnection = new NetworkConnection(vpnAdapterName);
            _vpnWrapper = new OpenVPN(vpnServer.IpAddress, vpnServer.Name, _config.Username, _config.Password, protocol, port, _openVpnManagementPort, useDcoDevice, scrambleWord);

            // Needs _vpnWrapper already set, because the install check asks the wrapper whether
            // its adapter exists.
            await CheckToNeedAndInstallAdapter("WinClient.VPN.OpenVpnDrivers.exe").ConfigureAwait(false);

            if (AboutRights.IsAdministrator)
            {
                await _vpnWrapper.Connect().ConfigureAwait(false);

                if (_vpnWrapper != null)
                {
                    CurrentState = _vpnWrapper.CurrentState;
                }
            }
            else
            {
                if (!SystemServiceHelper.IsRunning("CalroNex.Service"))
                {
                    // In Automatic mode the state is left as it was, so the loop moves on to the
                    // next protocol instead of ending in a service error.
                    if (_config.VPNType == VPNType.Automatic)
                    {
                        _logger.Warn("OpenVPN error: service is not running!");
                        return;
                    }
                    
                    CurrentState = VPNState.Error;
                    ErrorReason = Common.Entities.ErrorReason.ServiceNotRunning;
                    return;
                }

                // Marks the pipe server Connecting before sending, then copies whatever state it
                // holds after Send returns.
                _pipeServer.CurrentState = VPNState.Connecting;
                _pipeServer.TokenSource?.Cancel();
                _pipeServer.TokenSource = new CancellationTokenSource();

                var message = new IPCMessageOpenVPN(vpnServer.IpAddress, vpnServer.Name, _config.Username, _config.Password, protocol, port, useDcoDevice, _openVpnManagementPort, scrambleWord);
                await _pipeClient.Send(message, _pipeServer.TokenSource).ConfigureAwait(false);
                
                CurrentState = _pipeServer.CurrentState;
            }
        }

        /// <summary>
        /// Runs OpenVPN, WireGuard and IKEv2 teardown in that order, each probing for its own live
        /// tunnel. The shared wrapper is cleared at the end, and any exception is only logged.
        /// </summary>
        private async Task DisconnectInternal()
        {
            try
            {
                await DisconnectOpenVpn().ConfigureAwait(false);
                await DisconnectWireGuard().ConfigureAwait(false);
                await DisconnectIKEv2().ConfigureAwait(false);

                _vpnWrapper = null;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// When called from DisconnectInternal the field is already null, so a probe IKEv2 wrapper
        /// with empty server and credentials is used only to check for and drop an existing
        /// connection.
        /// </summary>
        private async Task DisconnectIKEv2()
        {
            try
            {
                if (_vpnWrapper == null)
                {
                    _vpnWrapper = new IKEv2(string.Empty, string.Empty, string.Empty, true);
                }

                if (!await _vpnWrapper.CheckIsConnected())
                {
                    _vpnWrapper = null;
                    return;
                }

                await _vpnWrapper.Disconnect().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            _vpnWrapper = null;
        }
        
        /// <summary>
        /// Always builds a probe wrapper from configured credentials, protocol and port, discarding
        /// any wrapper that was held; when the probe finds no connection, nothing is sent.
        /// </summary>
        private async Task DisconnectOpenVpn()
        {
            try
            {
                var isAdministrator = AboutRights.IsAdministrator;
                _vpnWrapper = new OpenVPN(String.Empty, String.Empty, _config.Username, _config.Password, _config.OpenVPNProtocol, _config.OpenVPNPort, _openVpnManagementPort, null, string.Empty);

                if (!await _vpnWrapper.CheckIsConnected())
                {
                    _vpnWrapper = null;
                    return;
                }

                // Elevated processes disconnect directly; otherwise the request goes to the
                // background service. If the service is not running, the user is told, the state
                // becomes Error with ServiceNotRunning, and nothing is sent.
                if (isAdministrator)
                {
                    await _vpnWrapper.Disconnect().ConfigureAwait(false);
                }
                else
                {
                    if (!SystemServiceHelper.IsRunning("CalroNex.Service"))
                    {
                        // The dialog is shown synchronously on the UI thread, parented to the
                        // CurrentStateWindow when one is open.
                        Executers.ExecuteInUiThreadSync(() =>
                        {
                            var parent = Application.Current.Windows.OfType<CurrentStateWindow>().FirstOrDefault();
                            _windowHelper.Message(Localization.PleaseRestartOrReinstall, Localization.Warning,
                                MessageBoxButton.OK, MessageBoxImage.Warning, parent);
                        });
                        
                        CurrentState = VPNState.Error; 
                        ErrorReason = Common.Entities.ErrorReason.ServiceNotRunning;
                        _vpnWrapper = null;
                        return;
                    }

                    _pipeServer.TokenSource?.Cancel();
                    _pipeServer.TokenSource = new CancellationTokenSource();

                    var ipcMessage = new IPCMessageDisconnectOpenVPN();
                    await _pipeClient.Send(ipcMessage, _pipeServer.TokenSource).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            _vpnWrapper = null;
        }

        /// <summary>
        /// Deletes the IKEv2 device only if CheckExist finds it; the delete runs on the thread
        /// pool, and the field is cleared on every path.
        /// </summary>
        private async Task RemoveAdapterIKEv2()
        {
            try
            {
                if (_vpnWrapper == null)
                {
                    _vpnWrapper = new IKEv2(string.Empty, string.Empty, string.Empty, true);
                }

                if (!_vpnWrapper.CheckExist())
                {
                    _vpnWrapper = null;
                    return;
                }

                // The lambda reads the field when the worker runs, which is before the field is
                // cleared below, because the task is awaited first.
                await Task.Run(() =>
                {
                    return _vpnWrapper.DeleteDevice();
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            _vpnWrapper = null;
        }

        /// <summary>
        /// Service status is read up front. Unlike DisconnectOpenVpn, a missing service here only
        /// shows the dialog and clears the wrapper, leaving CurrentState and ErrorReason untouched.
        /// </summary>
        private async Task RemoveAdapterOpenVpn()
        {
            try
            {
                var isAdministrator = AboutRights.IsAdministrator;
                var isRunning = SystemServiceHelper.IsRunning("CalroNex.Service");
                
                _vpnWrapper = new OpenVPN(String.Empty, String.Empty, _config.Username, _config.Password, _config.OpenVPNProtocol, _config.OpenVPNPort, _openVpnManagementPort, null, string.Empty);

                if (!_vpnWrapper.CheckExist())
                {
                    _vpnWrapper = null;
                    return;
                }

                if (isAdministrator)
                {
                    await Task.Run(() =>
                    {
                        return _vpnWrapper.DeleteDevice();
                    }).ConfigureAwait(false);
                }
                else
                {
                    if (!isRunning)
                    {
                        Executers.ExecuteInUiThreadSync(() =>
                        {
                            var parent = Application.Current.Windows.OfType<CurrentStateWindow>().FirstOrDefault();
                            _windowHelper.Message(Localization.PleaseRestartOrReinstall, Localization.Warning,
                                MessageBoxButton.OK, MessageBoxImage.Warning, parent);
                        });
                        
                        _vpnWrapper = null;
                        return;
                    }

                    _pipeServer.TokenSource?.Cancel();
                    _pipeServer.TokenSource = new CancellationTokenSource();
                    
                    var ipcMessage = new IPCMessageOpenVPNRemoveAdapter(_config.Username, _config.Password, _config.OpenVPNProtocol, _config.OpenVPNPort, _openVpnManagementPort);
                    await _pipeClient.Send(ipcMessage, _pipeServer.TokenSource).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            _vpnWrapper = null;
        }

        /// <summary>
        /// Acts only on systems flagged as needing install confirmation, and only when the wrapper
        /// reports no adapter. The user is warned, then the named driver tool is run with the
        /// create argument and waited for. Errors, including a missing executable, are logged and
        /// the connect continues.
        /// </summary>
        private async Task CheckToNeedAndInstallAdapter(string fileName)
        {
            try
            {
                if (AboutOs.IsNeedDriverInstallConfirm)
                {
                    if (!_vpnWrapper.CheckExist())
                    {
                        _logger.Trace("Is need OpenVPN TAP Driver Install Confirm");

                        ShowConnectionMessage(Localization.NeedToInstallTapDriver, Localization.Warning);

                        // The worker sets the event after the tool exits, and WaitOne blocks until
                        // then.
                        using var resetEvent = new AutoResetEvent(false);

                        await Task.Run(() =>
                        {
                            using var process = Process.Start(Path.Combine(AboutApp.ExeFolder, fileName), "create");
                            process?.WaitForExit();
                            resetEvent.Set();
                        }).ConfigureAwait(false);

                        resetEvent.WaitOne();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// A null server yields an empty wrapper with null info, used only as a disconnect probe.
        /// Otherwise ExternalLogin fetches keys and endpoint; if it returns null, the wrapper is
        /// empty and the null info tells the caller to fail. Either way the wrapper is also stored
        /// in _vpnWrapper.
        /// </summary>
        private async Task<KeyValuePair<IVPN, WireguardServerInfo>> GetWireguard(VpnServer vpnServer)
        {
            WireguardServerInfo serverInfo = null;

            if (vpnServer == null)
            {
                _vpnWrapper = new Wireguard();
            }
            else
            {
                serverInfo = await _wireguardIntegration.ExternalLogin(vpnServer).ConfigureAwait(false);
                _vpnWrapper = serverInfo != null
                    ? new Wireguard(serverInfo.PublicKey, serverInfo.PrivateKey, serverInfo.Endpoint, serverInfo.ClientAddress, serverInfo.StaleSessionTimeout)
                    : new Wireguard();
            }
            
            return new KeyValuePair<IVPN, WireguardServerInfo>(_vpnWrapper, serverInfo);
        }

        /// <summary>
        /// Passes unless the OS is flagged as Windows 7 needing the security update; in that case
        /// it logs and shows DownloadMessage.
        /// </summary>
        private bool WireguardWindows7CheckSuccess()
        {
            if (!AboutOs.IsWindows7WireguardUpdateRequired)
            {
                return true;
            }

            _logger.Warn("Windows 7 require security update");
            _logger.Error(new NotSupportedException("Windows 7 Wireguard connect require security update"));
            ShowConnectionMessage(DownloadMessage, Localization.CopyrightWireguard);
            
            return false;
        }

        /// <summary>
        /// Dialogs appear only when a specific VPN type is configured. In Automatic mode failures
        /// stay silent, so the next protocol can be tried without interrupting the user.
        /// </summary>
        private void ShowConnectionMessage(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Information)
        {
            if (_config.VPNType != VPNType.Automatic)
            {
                Executers.ExecuteInUiThreadSync(() =>
                {
                    var parent = Application.Current?.Windows?.OfType<CurrentStateWindow>()?.FirstOrDefault();
                    _windowHelper.Message(message, title, buttons, image, parent);
                });
            }
        }

        /// <summary>
        /// Order matters: service availability and the Windows 7 update are checked before
        /// ExternalLogin, and the kill switch starts before the tunnel is brought up. The connect
        /// itself runs in-process when elevated or over IPC otherwise.
        /// </summary>
        private async Task ConnectToWireGuard(VpnServer vpnServer)
        {
            if (!CheckServiceRunning())
            {
                CurrentState = VPNState.Error;
                ErrorReason = Common.Entities.ErrorReason.ServiceNotRunning;
                return;
            }

            if (!WireguardWindows7CheckSuccess())
            {
                CurrentState = VPNState.Error;
                ErrorReason = Common.Entities.ErrorReason.Misconfigured;
                return;
            }

            var result = await GetWireguard(vpnServer).ConfigureAwait(false);
            var serverInfo = result.Value;
            _vpnWrapper = result.Key;

            if (serverInfo == null)
            {
                CurrentState = VPNState.Error;
                ErrorReason = Common.Entities.ErrorReason.Misconfigured;
                return;
            }

            await CheckToNeedAndInstallAdapter("WinClient.VPN.WireguardDrivers.exe").ConfigureAwait(false);

            _networkConnection = new NetworkConnection(Wireguard.VPNNAME);

            // Entries can be null, such as a missing server IP; null and empty entries are
            // filtered out before the kill switch gets the list.
            var reserved = new List<string>{vpnServer?.IpAddress, BackendEndpoint.Current.Server};
            
            if (serverInfo != null)
            {
                if (!string.IsNullOrEmpty(serverInfo.ClientAddress))
                {
                    reserved.Add(serverInfo.ClientAddress);
                }
            }

            // The tunnel's own addresses must stay reachable while the kill switch blocks the rest.
            if (_config.KillSwitch)
            {
                await _serviceKillSwitch.Start(reserved.Where(r => !string.IsNullOrEmpty(r)).ToArray()).ConfigureAwait(false);
            }

            if (AboutRights.IsAdministrator)
            {
                await _vpnWrapper.Connect().ConfigureAwait(false);
                
                CurrentState = _vpnWrapper.CurrentState;
                ErrorReason = _vpnWrapper.ErrorReason;
            }
            else
            {
                // Copies both state and error reason from the pipe server once Send completes.
                _pipeServer.CurrentState = VPNState.Connecting;
                _pipeServer.TokenSource?.Cancel();
                _pipeServer.TokenSource = new CancellationTokenSource();

                var ipcMessage = new IPCMessageWireguard(serverInfo.PublicKey, serverInfo.PrivateKey, serverInfo.Endpoint, serverInfo.ClientAddress, serverInfo.StaleSessionTimeout);
                await _pipeClient.Send(ipcMessage, _pipeServer.TokenSource).ConfigureAwait(false);

                CurrentState = _pipeServer.CurrentState;
                ErrorReason = _pipeServer.ErrorReason;
            }
        }

        /// <summary>
        /// Probes with an empty WireGuard wrapper. The finally block clears the wrapper and calls
        /// ExternalLogout on every path, including the early return when no tunnel is up.
        /// </summary>
        private async Task DisconnectWireGuard()
        {
            try
            {
                var result = await GetWireguard(null).ConfigureAwait(false);
                _vpnWrapper = result.Key;
                
                if (!await _vpnWrapper.CheckIsConnected())
                {
                    return;
                }

                if (AboutRights.IsAdministrator)
                {
                    await _vpnWrapper.Disconnect().ConfigureAwait(false);
                }
                else
                {
                    // Without the service, non-elevated teardown marks Error with
                    // ServiceNotRunning instead of sending the stop message.
                    if (!CheckServiceRunning())
                    {
                        CurrentState = VPNState.Error;
                        ErrorReason = Common.Entities.ErrorReason.ServiceNotRunning;
                        return;
                    }

                    _pipeServer.TokenSource?.Cancel();
                    _pipeServer.TokenSource = new CancellationTokenSource();

                    var ipcMessage = new IPCMessageWireguard(false);
                    await _pipeClient.Send(ipcMessage, _pipeServer.TokenSource).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                _vpnWrapper = null;

                // Receives a delegate rather than a value, so ExternalLogout reads CurrentState at
                // the moment it evaluates it.
                await _wireguardIntegration.ExternalLogout(() => CurrentState).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Elevated processes never need the service. Otherwise it returns false only when the
        /// service is confirmed not running; a query that throws is logged and counted as running.
        /// </summary>
        private bool CheckServiceRunning()
        {
            if (AboutRights.IsAdministrator)
            {
                return true;
            }

            try
            {
                if (!SystemServiceHelper.IsRunning("CalroNex.Service"))
                {
                    _logger.Warn("\"CalroNex.Service\" service does not running");

                    ShowConnectionMessage(string.Format(Localization.PleaseRebootOrReinstall, "CalroNex"), Localization.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects any wrapper still held by blocking on its task; errors are logged and the
        /// field is cleared either way. With no wrapper held, as after DisconnectInternal, nothing
        /// runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_vpnWrapper != null)
                {
                    try
                    {
                        _vpnWrapper.Disconnect().Wait();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                    _vpnWrapper = null;
                }
            }
        }
    }
}

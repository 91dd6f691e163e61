/*
 * Runs the service side of the VPN client. Start opens a named pipe server, and each incoming
 * message is dispatched by its type to a handler. The handlers connect or disconnect OpenVPN or
 * WireGuard, switch the kill switch, change split tunneling, add an IKEv2 route, remove an OpenVPN
 * adapter or run an app update. Most handlers answer the UI by opening a separate client pipe and
 * pushing a command string, unless the message's deadline has passed. The single _vpnWrapper field
 * holds the current tunnel: connect handlers disconnect the old one first, disconnect handlers
 * clear it, and Stop tears down both tunnel types before stopping the pipe server.
 */
using NLog;
using NamedPipeWrapper;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Topshelf;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;
using WinClient.KillSwitch;
using WinClient.SplitTunneling;
using WinClient.SplitTunneling.Data;
using WinClient.VPN;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers;
using WinClient.VPN.Wrappers.Helpers.IKEv2;
namespace WinClient.Service
{
    public class ServiceClass
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        private NamedPipeServer<IIPCMessage> serverService;
        /// <summary>
        /// Read and replaced by every connect and disconnect path and by the resume task in
        /// PowerEvent; null means no session is tracked.
        /// </summary>
        private IVPN _vpnWrapper;

        public void Start()
        {
            try
            {
                // UserInteractive is true when the process is launched from a desktop session
                // rather than by the service manager, so it exits with code 0 before any pipe is
                // opened.
                if (Environment.UserInteractive)
                {
                    _logger.Warn("This service cannot be started as a normal application.");
                    Environment.Exit(0);
                }
                // Both handlers are attached before Start, so the first client message already has
                // a handler.
                serverService = new NamedPipeServer<IIPCMessage>("TorneriaVPN", NamedPipeHelper.CreateSystemIOPipeSecurity());
                serverService.ClientMessage += OnClientSendMessage;
                serverService.Error += OnServerError;
                serverService.Start();

                _logger.Info("CalroNex.Service started. " +
                    $"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}. " +
                    $"In OS: {AboutComputer.OSVersion}");

                // Runs only after the pipe has started; if anything above throws, the log
                // permissions are not changed.
                ReplacePermissionsToLogs();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Acts only on a resume from sleep or hibernation and returns true on every path,
        /// including after a logged exception.
        /// </summary>
        public bool PowerEvent(HostControl control, PowerEventArguments args)
        {
            try
            {
                if (args != null && args.EventCode == PowerEventCode.ResumeSuspend)
                {
                    _logger.Trace("PC back from sleep/hibernate");
                    // If no process named WinClient.ARM is running after resume, the kill switch
                    // is turned off and the old tunnel is removed. The two actions run on separate
                    // tasks, so neither waits for the other and PowerEvent returns at once.
                    if (!Process.GetProcesses().Any(p => p.ProcessName == "WinClient.ARM"))
                    {
                        _logger.Info("System fast startup has detected");
                        _ = Task.Run(() =>
                          {
                              try
                              {
                                  KillSwitch.KillSwitch.Off();
                              }
                              catch (Exception ee)
                              {
                                  _logger.Error(ee);
                              }

                          });
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                // When a session is tracked, its Disconnect is started but not
                                // awaited, the field is cleared at once, and the return skips the
                                // adapter scan below.
                                if (_vpnWrapper != null)
                                {
                                    _logger.Trace($"Disconnecting old session of type [{_vpnWrapper.GetInfo().VPNType}]");
                                    _ = _vpnWrapper.Disconnect().ConfigureAwait(false);
                                    _vpnWrapper = null;
                                    return;
                                }

                                // Without a tracked session, leftover tunnels are found by adapter
                                // name. WireGuard is checked first, so at most one of the two
                                // disconnects runs, and a null deadline means its UI reply is
                                // never suppressed as late.
                                var networkInterfaces = ApplicationNetwork.GetAllNetworkInterfaces(false);
                                if (networkInterfaces.Any(i => TunnelConfig.ContainsTunnelName(i.Name, VPNType.Wireguard)))
                                {
                                    _logger.Trace("Disconnecting old Wireguard session");
                                    _ = Task.Run(async () => await DisconnectWireguard(null).ConfigureAwait(false));
                                }
                                else if (networkInterfaces.Any(i => TunnelConfig.ContainsTunnelName(i.Name, VPNType.OpenVPN)))
                                {
                                    _logger.Trace("Disconnecting old OpenVPN session");
                                    _ = Task.Run(async () => await DisconnectOpenVPN(null).ConfigureAwait(false));
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return true;
        }

        /// <summary>
        /// Both disconnects run in order and block until done, whichever tunnel type was in use.
        /// Each sends its usual reply to the UI before the pipe server stops.
        /// </summary>
        public void Stop()
        {
            try
            {
                _logger.Info("CalroNex service Stopped. Good bye!");
                DisconnectOpenVPN(null).Wait();
                DisconnectWireguard(null).Wait();

                serverService?.Stop();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void OnServerError(Exception exception)
        {
            _logger.Warn(exception.Message);
        }

        /// <summary>
        /// This is an async void event handler, so every branch catches its own exceptions. The
        /// switch takes the first case whose type matches, so a message type that derives from the
        /// type of an earlier case goes to that earlier handler.
        /// </summary>
        private async void OnClientSendMessage(NamedPipeConnection<IIPCMessage, IIPCMessage> connection, IIPCMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.Command))
            {
                _logger.Warn("Client has sent empty or null command");
                return;
            }

            // The deadline is counted from receipt: a message whose timeout is 5000 ms, received
            // at time t, must be answered by t + 5 s.
            DateTime? executionTimeout = DateTime.Now.AddMilliseconds(message.GetMillisecondsTimeout());
            switch (message)
            {
                case IPCMessageAppUpdate updateMessage:
                    Update(updateMessage, executionTimeout);
                    break;
                case IPCMessage ipcMessage:
                    await OnSendTextCommandParsing(connection, ipcMessage.Command).ConfigureAwait(false);
                    break;
                case IPCMessageKillSwitch killSwitchMessage:
                    await KillSwitchExecute(killSwitchMessage, executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageOpenVPN openVpnMessage:
                    await ConnectToOpenVPN(openVpnMessage, executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageDisconnectOpenVPN _:
                    await DisconnectOpenVPN(executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageWireguard wireguardMessage:
                    await WireGuardExecute(wireguardMessage, executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageOpenVPNRemoveAdapter vpnRemoveAdapterMessage:
                    await VpnRemoveAdapter(vpnRemoveAdapterMessage, executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageSplitTunneling splitTunnelingMessage:
                    await SplitTunnelingChange(splitTunnelingMessage, executionTimeout).ConfigureAwait(false);
                    break;
                case IPCMessageAddRouteIKEv2 addRouteMessage:
                    await AddRouteIKEv2(addRouteMessage, executionTimeout).ConfigureAwait(false);
                    break;
                default:
                    _logger.Warn("Command not valid!");
                    break;
            }
        }

        /// <summary>
        /// A connected result becomes the CONNECTED command and any other result becomes ERROR;
        /// both carry the result's ErrorReason.
        /// </summary>
        private static async Task SendResultToUI(ConnectResult result, DateTime? executionTimeout)
        {
            await SendResultToUI(
                result.IsConnected
                    ? new IPCMessageConnectResult("CONNECTED", result.ErrorReason)
                    : new IPCMessageConnectResult("ERROR", result.ErrorReason), executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens a new client pipe to the UI for every reply and waits up to 1000 ms for the
        /// connection; only the message's Command string is pushed. A null or default deadline
        /// means no limit. With a deadline of t + 5 s and a current time of t + 7 s, a delay of 2 s
        /// is logged and nothing is sent. Exceptions are logged, never thrown to the caller.
        /// </summary>
        private static async Task SendResultToUI(IIPCMessage message, DateTime? executionTimeout)
        {
            try
            {
                using (var client = new NamedPipeClient<string>("TorneriaVPN.WPF", "."))
                {
                    client.Error += ex =>
                    {
                        _logger.Error(ex);
                    };

                    client.Start();
                    client.WaitForConnection(1000);
                    var curTime = DateTime.Now;
                    if (executionTimeout != null
                        && executionTimeout.Value != default
                        && curTime > executionTimeout.Value)
                    {
                        var delay = curTime - executionTimeout.Value;
                        _logger.Warn("[PipeServer] Operation timeout, send no response command. " +
                                     $"{message.GetType().Name}, Command: {message.Command}, " +
                                     $"Execution time: {delay}");
                        return;
                    }

                    client.PushMessage(message.Command);
                    await Task.Delay(200).ConfigureAwait(false);
                    client.Stop();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// A ping is answered with pong on the same connection the request came in on, not through
        /// the UI reply pipe; any other text is only logged.
        /// </summary>
        private async Task OnSendTextCommandParsing(NamedPipeConnection<IIPCMessage, IIPCMessage> connection, string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                _logger.Warn("Command is null or empty!!!");
                return;
            }

            if (command == "ping")
            {
                connection.PushMessage(new IPCMessage("pong"));
                return;
            }

            _logger.Warn("Command: '" + command + "' is unknown");
        }

        /// <summary>
        /// Returns without replying when msiexec is busy. Otherwise the message is echoed back to
        /// the UI even if the update threw, and the synchronous Wait blocks the calling handler
        /// until the reply is sent.
        /// </summary>
        private static void Update(IPCMessageAppUpdate updateMessage, DateTime? executionTimeout)
        {
            try
            {
                if (!AppUpdate.IsMsiExecFree())
                {
                    return;
                }

                AppUpdate.Update(updateMessage.FilePath);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            SendResultToUI(updateMessage, executionTimeout).Wait();
        }

        private async Task ConnectToOpenVPN(IPCMessageOpenVPN message, DateTime? executionTimeout)
        {
            // Starts as a connecting error, so an exception anywhere below still produces an ERROR
            // reply.
            var connected = new ConnectResult(ErrorReason.ConnectingError);
            try
            {
                // The previous session of either type is disconnected before it is replaced.
                if (_vpnWrapper != null)
                {
                    await _vpnWrapper.Disconnect().ConfigureAwait(false);
                }

                _vpnWrapper = new OpenVPN(message.ServerIp, message.ServerName, message.Username, message.Password,
                    message.Protocol, message.Port, message.ManagementPort, message.UseDcoDevice, message.ScrambleMask);
                connected = await _vpnWrapper.Connect().ConfigureAwait(false);
                _logger.Trace("OpenVPN.Connect result: " + connected.IsConnected);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            await SendResultToUI(connected, executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Kills the OpenVPN process even when no session is tracked. The reply is always
        /// DISCONNECTED with no error reason, even when an exception was logged.
        /// </summary>
        private async Task DisconnectOpenVPN(DateTime? executionTimeout)
        {
            try
            {
                if (_vpnWrapper != null)
                {
                    await _vpnWrapper.Disconnect().ConfigureAwait(false);
                    _vpnWrapper = null;
                }

                ProcessVpnUtils.KillOpenVpnProcess();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            await SendResultToUI(new IPCMessageConnectResult("DISCONNECTED", ErrorReason.None), executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Echoes the request back to the UI whether or not the route was added.
        /// </summary>
        private static async Task AddRouteIKEv2(IPCMessageAddRouteIKEv2 message, DateTime? executionTimeout)
        {
            try
            {
                SplitTunnelingIKEv2.AddRoute();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            await SendResultToUI(message, executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// The value returned by Up or Down is discarded, and the message is echoed back either
        /// way.
        /// </summary>
        private static async Task SplitTunnelingChange(IPCMessageSplitTunneling message, DateTime? executionTimeout)
        {
            try
            {
                var settings = new SplitTunnelSettings(message.Apps, message.Websites, message.TunnelMode, message.ConnectionEvent);
                _ = message.IsEnabled ? SplitTunnelingManager.Up(settings) : SplitTunnelingManager.Down(settings);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            await SendResultToUI(message, executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a throwaway OpenVPN wrapper with empty server fields, used only to check for and
        /// delete the adapter; deletion runs on the thread pool. It does not touch _vpnWrapper.
        /// </summary>
        private async Task VpnRemoveAdapter(IPCMessageOpenVPNRemoveAdapter message, DateTime? executionTimeout)
        {
            bool removed = false;
            try
            {
                var wrapper = new OpenVPN(string.Empty, string.Empty, message.Username, message.Password,
                    message.Protocol, message.Port, message.ManagementPort, null, string.Empty);

                // No adapter is answered as removed, so the client does not wait its whole timeout.
                removed = !wrapper.CheckExist() || await Task.Run(() => wrapper.DeleteDevice()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // The reply command is OpenVPN.RemoveAdapter; the reason is None when the adapter is
            // gone and CantRemoveVPNAdapter when deletion failed or threw.
            var result = new IPCMessageConnectResult("OpenVPN.RemoveAdapter", removed ? ErrorReason.None : ErrorReason.CantRemoveVPNAdapter);
            _logger.Trace("OpenVPN.RemoveAdapter result: " + result.ErrorReason);
            await SendResultToUI(result, executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Enable turns the kill switch on, LeakProtection enables leak protection, and any other
        /// state turns it off. Each call has its own catch, so the reply is still sent after a
        /// failed kill switch call.
        /// </summary>
        private async Task KillSwitchExecute(IPCMessageKillSwitch message, DateTime? executionTimeout)
        {
            try
            {
                if (message.KillSwitchState == KillSwitchState.Enable)
                {
                    try
                    {
                        KillSwitch.KillSwitch.On(message.Settings);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
                else
                {
                    if (message.KillSwitchState == KillSwitchState.LeakProtection)
                    {
                        try
                        {
                            KillSwitch.KillSwitch.OnLeakProtection(message.Settings);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                    }
                    else
                    {
                        try
                        {
                            KillSwitch.KillSwitch.Off();
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                    }
                }

                await SendResultToUI(message, executionTimeout).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// The folder and log.txt under the common data folder get permissions for all users; a
        /// failure is logged and does not stop the service from starting.
        /// </summary>
        private static void ReplacePermissionsToLogs()
        {
            try
            {
                // Granting permissions for users to logs folder
                FileSecurityExtension.ReplacePermissionsToAllowAllUsers(
                    Path.Combine(AboutApp.CommonFolder, "log"));

                // Granting permissions for users to log file
                FileSecurityExtension.ReplacePermissionsToAllowAllUsers(
                    Path.Combine(AboutApp.CommonFolder, "log", "log.txt"));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Sent as the reply to a WireGuard disconnect.
        /// </summary>
        private static async Task KillSwitchComplete(DateTime? executionTimeout)
        {
            await SendResultToUI(new IPCMessageConnectResult("KILLSWITCH.COMPLETE", ErrorReason.None), executionTimeout)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Any command other than ConnectCommand is treated as a disconnect.
        /// </summary>
        private async Task WireGuardExecute(IPCMessageWireguard message, DateTime? executionTimeout)
        {
            try
            {
                if (message.Command == IPCMessageWireguard.ConnectCommand)
                {
                    await ConnectToWireguard(message, executionTimeout).ConfigureAwait(false);
                }
                else
                {
                    await DisconnectWireguard(executionTimeout).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Exceptions here reach WireGuardExecute, which logs them and sends no reply.
        /// </summary>
        private async Task ConnectToWireguard(IPCMessageWireguard clientMessage, DateTime? executionTimeout)
        {
            if (_vpnWrapper != null)
            {
                await _vpnWrapper.Disconnect().ConfigureAwait(false);
            }

            _vpnWrapper = GetWireguard(clientMessage);
            var connected = await _vpnWrapper.Connect().ConfigureAwait(false);
            _logger.Trace("Wireguard.Connect result: " + connected.IsConnected);
            // The command packs the outcome into its text: a successful connect with no error
            // reason gives "WG.True.None".
            await SendResultToUI(new IPCMessageConnectResult("WG." + connected.IsConnected + "." + connected.ErrorReason,
                connected.ErrorReason), executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces whatever session is tracked with a parameterless Wireguard instance,
        /// disconnects that instance and clears the field. A tracked OpenVPN wrapper is therefore
        /// dropped without its own Disconnect being called.
        /// </summary>
        private async Task DisconnectWireguard(DateTime? executionTimeout)
        {
            _vpnWrapper = GetWireguard();
            await _vpnWrapper.Disconnect().ConfigureAwait(false);
            _vpnWrapper = null;
            await KillSwitchComplete(executionTimeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Without a message it returns a parameterless instance, used only for disconnecting;
        /// otherwise it copies the keys, endpoint, address and stale-session timeout from the
        /// message.
        /// </summary>
        private static IVPN GetWireguard(IPCMessageWireguard clientMessage = null)
        {
            if (clientMessage == null)
            {
                return new Wireguard();
            }

            return new Wireguard(clientMessage.PublicKey, clientMessage.PrivateKey, clientMessage.Endpoint,
                clientMessage.ClientAddress, clientMessage.StaleSessionTimeout);
        }
    }
}

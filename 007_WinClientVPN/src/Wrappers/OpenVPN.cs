/*
 * Runs one OpenVPN connection by starting the bundled OpenVPN executable as a child process and
 * reading its standard output line by line. Connect sets CurrentState to Connecting and then polls
 * it. The output handler moves the state to Connected or Error, and the process exit handler moves
 * it to Disconnected. The same handler logs in to OpenVPN's loopback management interface and
 * sends the username and password. Teardown reconnects to that interface, deletes the adapter's
 * routes, sends stop signals, kills the process and empties the config directory.
 */
using DotRas;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Enums;
using WinClient.Common.Exceptions;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.WinApi;
using WinClient.VPN.Wrappers.Helpers;

namespace WinClient.VPN.Wrappers
{
    public class OpenVPN : IVPN
    {
        #region Variables

        /// <summary>
        /// Connect returns this reason in place of its generic one when the output handler or the
        /// timeout has set it before the wait ends.
        /// </summary>
        public bool IsError => ErrorReason != Common.Entities.ErrorReason.NoError;

        /// <summary>
        /// CheckExist matches these names with Contains, so an adapter name that has extra text
        /// around one of them also counts as present.
        /// </summary>
        public static string VPNNAMEDCO => "TorneriaVPN (OpenVPN DCO)";
        public static string VPNNAMETAP => "TorneriaVPN (OpenVPN)";

        private static string LibraryDirectory => Path.Combine(Common.Helpers.AboutApp.ExeFolder, "OpenVPN\\");

        private static string ConfigDirectory => Helpers.ConfigDirectory.Path;

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Used only to tag logged output lines; lines read before the process id is stored are
        /// logged with empty brackets.
        /// </summary>
        private string _pid;

        // Answers the management password prompt; a new random one for each connect. Static, as
        // only one OpenVPN process runs at a time and a wrapper made only to disconnect it must
        // log in too.
        private static string _managementPassword;

        // Above OpenVPN's own 60-second TLS handshake window, below the 90 seconds the client
        // waits for the service's answer.
        private const int ConnectTimeoutMilliseconds = 75000;

        private string ServerIp { get; }
        private string ServerName { get; }
        private string Username { get; }
        private string Password { get; }
        private string Protocol { get; }
        private string Port { get; }
        private int ManagementPort { get; }
        private string ScrambleWord { get; }
        /// <summary>
        /// A null value is read as false everywhere through GetValueOrDefault, which selects the
        /// TAP adapter.
        /// </summary>
        private bool? UseDcoDevice { get; }
        /// <summary>
        /// Written from three threads: the Connect polling loop, the output handler and the process
        /// exit handler. Connect ends its wait only by watching this value.
        /// </summary>
        public VPNState CurrentState { get; private set; }
        public ErrorReason ErrorReason { get; set; } = ErrorReason.NoError;

        /// <summary>
        /// Reused for every management session. The output handler connects it during login, and it
        /// is closed once the tunnel is up. InternalDisconnect connects it again to send signals.
        /// </summary>
        private readonly OpenVPNManagementInterface _client;

        #endregion Variables

        #region Initialize

        /// <summary>
        /// Null server values become empty strings so that Connect rejects them. The protocol is
        /// lowercased and defaults to "udp". A null username or password is stored as is and is
        /// rejected by Connect. No connection is opened here.
        /// </summary>
        public OpenVPN(string serverIp, string serverName, string username, string password, string protocol, string port, int managementPort, bool? useDcoDevice, string scrambleWord)
        {
            ServerIp = serverIp ?? string.Empty;
            ServerName = serverName ?? string.Empty;
            Username = username;
            Password = password;
            Protocol = protocol?.ToLowerInvariant() ?? "udp";
            Port = port;
            ManagementPort = managementPort;
            ScrambleWord = scrambleWord ?? string.Empty;
            UseDcoDevice = useDcoDevice;

            _client = new OpenVPNManagementInterface("127.0.0.1", ManagementPort);
        }

        #endregion Initialize

        #region Methods

        /// <summary>
        /// Any failure while listing adapters is logged and reported as not connected.
        /// </summary>
        public async Task<bool> CheckIsConnected()
        {
            try
            {
                var networks = await ApplicationNetwork.GetAllNetworkInterfacesAsync(false).ConfigureAwait(false);
                // The TAP or the DCO adapter counts, and only while its status is Up.
                return networks.Any(x => x != null &&
                                         !string.IsNullOrEmpty(x.Name) &&
                                         TunnelConfig.ContainsTunnelName(x.Name, VPNType.OpenVPN) &&
                                         OperationalStatus.Up == x.OperationalStatus);
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                return false;
            }
        }

        public async Task<ConnectResult> Connect()
        {
            try
            {
                // Checking of parameters that have to be provided in any case
                if (string.IsNullOrEmpty(ServerIp) || string.IsNullOrEmpty(ServerName) || string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    _logger.Warn("Server, or username, or password are null or empty");
                    // Returns before any process is killed or any state is changed.
                    return new ConnectResult(Common.Entities.ErrorReason.MissingCredentials);
                }

                // Username is known to be non-empty here, so Substring(0, 1) keeps only its first
                // character. The scramble word is logged only as present or absent.
                _logger.Trace($"Start OpenVPN Connect to: {ServerName}, over {Protocol} port {Port}, " +
                              $"managementPort {ManagementPort}, " +
                              $"user: {Username.Substring(0, 1)}****, " +
                              $"scramble: {(!string.IsNullOrEmpty(ScrambleWord))}, " +
                              $"DCO: {UseDcoDevice.GetValueOrDefault()} ");

                // Kill existing OpenVPN processes
                ProcessVpnUtils.KillOpenVpnProcess();

                // The device is created only when no adapter of the chosen kind exists. A failed
                // creation ends the connect with ChangeAdapter.
                if (!CheckExist() && !CreateDevice())
                {
                    _logger.Error(new ConnectionException($"Create {(UseDcoDevice.GetValueOrDefault() ? "DCO" : "TAP")} device failed"));
                    return new ConnectResult(Common.Entities.ErrorReason.ChangeAdapter);
                }

                // Ovpnlibrary not implement DCO logic, to avoid using Scramble and DCO in the same time - we return an error
                if (UseDcoDevice.GetValueOrDefault() && !string.IsNullOrEmpty(ScrambleWord))
                {
                    _logger.Error(new ConnectionException("Unable to use scramble and DCO in the same time"));
                    return new ConnectResult(Common.Entities.ErrorReason.ChangeAdapter);
                }

                // Set before the process starts, so that the exit handler and the polling loop
                // below both see Connecting.
                CurrentState = VPNState.Connecting;

                // Clean config directory, to remove orphans
                Helpers.ConfigDirectory.Clean();
                // 24 random bytes Base64-encode to exactly 32 characters with no padding, since 24
                // is a multiple of 3. The password is used on stdin, for the management login and
                // during teardown.
                var passwordBytes = new byte[24];
                Common.Cryptography.SecureRandom.Generate(passwordBytes);
                _managementPassword = Convert.ToBase64String(passwordBytes);
                // Writes the config to "<ConfigDirectory>\<ServerName>.ovpn"; the returned path
                // becomes the --config argument.
                string file = await GenerateVpnFile().ConfigureAwait(false);

                Process ovpnProcess = new()
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(LibraryDirectory, "TorneriaOpenVPN.exe"),
                        Arguments = $"--config \"{file}\" --management 127.0.0.1 {ManagementPort} stdin --management-query-passwords --suppress-timestamps --mute-replay-warnings",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                    }
                };

                // The process is not disposed: its output is watched for as long as it runs.
                {
                    _logger.Trace($"Running: {ovpnProcess.StartInfo.FileName} {ovpnProcess.StartInfo.Arguments}");
                    // Handlers are attached before Start and reading begins right after it, so no
                    // early output line is lost.
                    ovpnProcess.ErrorDataReceived += OnErrorDataReceived;
                    ovpnProcess.OutputDataReceived += OnOutputDataReceived;
                    ovpnProcess.EnableRaisingEvents = true;
                    ovpnProcess.Start();
                    ovpnProcess.BeginErrorReadLine();
                    ovpnProcess.BeginOutputReadLine();

                    // Only a Connecting state is changed. An exit after Connected or Error leaves
                    // that state for the caller to see.
                    ovpnProcess.Exited += (_, _) =>
                    {
                        // An VPN process exited because of error or kill signal
                        if (CurrentState == VPNState.Connecting)
                        {
                            CurrentState = VPNState.Disconnected;
                        }
                    };

                    _pid = ovpnProcess.Id.ToString();

                    await Task.Delay(100).ConfigureAwait(false);
                    // Answers the management password prompt, which OpenVPN prints on standard
                    // error; OnErrorDataReceived logs that prompt at trace level.
                    await ovpnProcess.StandardInput.WriteLineAsync(_managementPassword).ConfigureAwait(false);

                    // The output and exit handlers move the state out of Connecting. If the
                    // process neither prints a matching line nor exits in time, it is stopped and
                    // the connect fails with a timeout.
                    var waited = Stopwatch.StartNew();
                    while (CurrentState == VPNState.Connecting)
                    {
                        // Checked every 100 ms, so roughly 750 polls pass before the 75000 ms
                        // limit is exceeded.
                        if (waited.ElapsedMilliseconds > ConnectTimeoutMilliseconds)
                        {
                            ErrorReason = Common.Entities.ErrorReason.ConnectionTimeout;
                            await InternalDisconnect().ConfigureAwait(false);
                            // Setting Error ends the loop. IsError is then true, so the result
                            // carries ConnectionTimeout.
                            CurrentState = VPNState.Error;
                        }
                        await Task.Delay(100).ConfigureAwait(false);
                    }

                    if (CurrentState == VPNState.Connected)
                    {
                        // After the tunnel is reported up, Connect waits another 2.5 seconds
                        // before returning success.
                        await Task.Delay(2500).ConfigureAwait(false);
                        return Common.Entities.ConnectResult.Success;
                    }

                    // Any state other than Connected reaches this point, including Disconnected
                    // from an early exit; a reason set by the output handler (wrong login) is kept.
                    return new ConnectResult(IsError ? ErrorReason : Common.Entities.ErrorReason.CantSendTrafficThroughAdapter);
                }
            }
            catch (Exception exception)
            {
                // Any exception tears the connection down through Disconnect, which leaves the
                // state Disconnected, and reports CantSendTrafficThroughAdapter.
                _logger.Error(exception);
                await Disconnect().ConfigureAwait(false);
                return new ConnectResult(Common.Entities.ErrorReason.CantSendTrafficThroughAdapter);
            }
        }

        /// <summary>
        /// Never changes state. Only the management password prompt is logged as trace; every other
        /// standard error line is logged as a warning.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null || string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            if (e.Data.StartsWith("Enter Management Password:", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Trace(e.Data);
            }
            else
            {
                _logger.Warn($"OpenVPN Trace Error: {e.Data}");
            }
        }

        /// <summary>
        /// Runs on the process's output thread, and the first matching branch wins. Error texts are
        /// tested first, so "Initialization Sequence Completed With Errors" yields Error and never
        /// reaches the Connected branch below. The login steps are chained: the listening line
        /// triggers the management login, the client-connected line triggers the username, and the
        /// echoed username command triggers the password.
        /// </summary>
        private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null || string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            try
            {
                _logger.Trace($"[{_pid}] EXE: {e.Data}");

                string line = e.Data;

                // Matching is case-insensitive and anywhere in the line, so any line containing
                // "fatal" in any casing ends the connection.
                if (line.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0||
                    line.IndexOf("TLS handshake failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("Options error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("AEAD Decrypt error", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    line.IndexOf("No such host is known", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("Restart pause, 10 second(s)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("Inactivity timeout (--ping-restart), restarting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("Initialization Sequence Completed With Errors", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("dco connect error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("dco connect timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // OpenVpn process will waits for INPUT "SIGTERM", and we can not use cancelPendingConnect()
                    InternalDisconnect().Wait();
                    // Set after teardown. Connect's loop then returns the stored ErrorReason if
                    // one was set, otherwise CantSendTrafficThroughAdapter.
                    CurrentState = VPNState.Error;
                }
                else if (line.IndexOf("AUTH: Received control message: AUTH_FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Set first: the process exit that InternalDisconnect causes can end the Connect wait.
                    ErrorReason = Common.Entities.ErrorReason.WrongLogin;
                    // OpenVpn process will waits for INPUT "SIGTERM", and we can not use cancelPendingConnect()
                    InternalDisconnect().Wait();
                    CurrentState = VPNState.Error;
                }
                else if (line.Contains("MANAGEMENT: TCP Socket listening on"))
                {
                    try
                    {
                        // The management interface first asks for the same password that was
                        // written to standard input.
                        _client.Connect().Wait();
                        _client.WriteLine(_managementPassword).Wait();
                    }
                    catch (SocketException exception)
                    {
                        // A failed management socket ends the connect; other exception types fall
                        // through to the outer catch, which does the same.
                        _logger.Error(exception);
                        InternalDisconnect().Wait();
                        CurrentState = VPNState.Error;
                    }
                }
                else if (line.Contains("MANAGEMENT: Client connected from") && CurrentState == VPNState.Connecting)
                {
                    // Sent only while connecting, so the client-connected line that follows
                    // teardown's own management login does not resend credentials.
                    _client.WriteLine($"username 'Auth' {ManagementQuote(Username)}").Wait();
                }
                else if (line.Contains("MANAGEMENT: CMD 'username 'Auth'"))
                {
                    // Triggered by OpenVPN echoing the username command, so the password always
                    // follows an accepted username line.
                    _client.WriteLine($"password 'Auth' {ManagementQuote(Password)}").Wait();
                }
                else if (line.Contains("Initialization Sequence Completed"))
                {
                    CurrentState = VPNState.Connected;
                    // The management session is no longer needed once connected; teardown opens a
                    // new one.
                    _client.Disconnect();
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                // Any failure while handling a line, including a failed management write, stops
                // the process and marks the state Error.
                InternalDisconnect().Wait();
                CurrentState = VPNState.Error;
            }
        }

        // A double-quoted management argument: OpenVPN reads a backslash as escaping the next
        // character, so quotes and backslashes in a username or password stay part of it.
        private static string ManagementQuote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// Unlike CheckIsConnected, the adapter's operational status is not checked, so a down
        /// adapter still counts as present.
        /// </summary>
        public bool CheckExist()
        {
            string adapterName = UseDcoDevice.GetValueOrDefault() ? VPNNAMEDCO : VPNNAMETAP;
            var networks = ApplicationNetwork.GetAllNetworkInterfaces(true);
            return networks.Any(networkInterface => networkInterface != null && !string.IsNullOrEmpty(networkInterface.Name) && networkInterface.Name.Contains(adapterName));
        }

        public bool CreateDevice()
        {
            _logger.Trace("Create OpenVPN Device");
            // Runs the driver helper with "create dco" or "create tap".
            return StartTapInstallerWithArgument("create", UseDcoDevice.GetValueOrDefault() ? "dco" : "tap");
        }

        public bool DeleteDevice()
        {
            _logger.Trace("Delete OpenVPN Device");
            // Runs the driver helper with "delete" alone, without naming an adapter kind.
            return StartTapInstallerWithArgument("delete");
        }

        /// <summary>
        /// Acts only when a process with the executable's name is running, and takes the first one
        /// found. The config directory is emptied in every case, including when no process exists
        /// or a step throws.
        /// </summary>
        private async Task InternalDisconnect()
        {
            try
            {
                Process ovpnProcess = Process.GetProcessesByName("torneriaopenvpn").FirstOrDefault();

                if (ovpnProcess != null)
                {
                    try
                    {
                        // Failures in these management steps are only logged; the wait and kill
                        // below still run.
                        await _client.Connect().ConfigureAwait(false);
                        await _client.WriteLine(_managementPassword).ConfigureAwait(false);
                        // Routes are removed before the stop signals while the adapter is still
                        // up, since RemoveAdapterRoutes looks only at adapters whose status is Up.
                        await RemoveAdapterRoutes().ConfigureAwait(false);
                        await _client.WriteLine("signal SIGUSR1").ConfigureAwait(false);
                        await _client.WriteLine("signal SIGTERM").ConfigureAwait(false);
                        _client.Disconnect();
                    }
                    catch (Exception exception)
                    {
                        _logger.Warn(exception);
                    }

                    try
                    {
                        // Waits up to 2 seconds for the signals to take effect before the process
                        // is killed.
                        ovpnProcess.WaitForExit(2000);
                    }
                    catch (Exception exception)
                    {
                        _logger.Warn(exception.Message);
                    }

                    ProcessVpnUtils.KillOpenVpnProcess();
                }
            }
            finally
            {
                Helpers.ConfigDirectory.Clean();
            }
        }

        /// <summary>
        /// Always returns true. The state becomes Disconnected only when InternalDisconnect
        /// completes without throwing.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            _logger.Trace("Start OpenVPN Disconnect");
            try
            {
                await InternalDisconnect().ConfigureAwait(false);
                CurrentState = VPNState.Disconnected;
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
                return true;
            }
        }

        /// <summary>
        /// Takes the first Up OpenVPN tunnel adapter and its IPv4 interface index. It deletes every
        /// route bound to that index, and every route whose next hop equals one of the adapter's
        /// gateways. Errors are logged and never thrown to the caller.
        /// </summary>
        private async Task RemoveAdapterRoutes()
        {
            IntPtr fwdTable = IntPtr.Zero;
            int size = 0;
            try
            {
                var networkInterface = (await ApplicationNetwork.GetAllNetworkInterfacesAsync(true)
                        .ConfigureAwait(false))
                        .Where(i => i.OperationalStatus == OperationalStatus.Up)
                        .Where(i => TunnelConfig.ContainsTunnelName(i.Name, VPNType.OpenVPN))
                        .FirstOrDefault();

                if (networkInterface == null) return;

                IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();
                int index = ipProperties.GetIPv4Properties().Index;

                // Standard two-call pattern: the first call with a zero pointer and size 0 only
                // writes the needed byte count into size, and the second fills the buffer that was
                // just allocated.
                NetworkNativeMethods.GetIpForwardTable(fwdTable, ref size, true);
                fwdTable = Marshal.AllocHGlobal(size);
                NetworkNativeMethods.GetIpForwardTable(fwdTable, ref size, true);
                Helpers.IKEv2.MIB_IPFORWARDROW[] rows = ReadIpForwardTable(fwdTable);

                for (int i = 0; i < rows.Length; i++)
                {
                    Helpers.IKEv2.MIB_IPFORWARDROW interfaceRoute = rows[i];

                    bool isOpenVpnRoute = (int)interfaceRoute.dwForwardIfIndex == index;
                    // Addresses are compared by their string forms, so a route whose next hop
                    // prints the same as a gateway address is treated as the adapter's.
                    bool isOpenVpnWan = ipProperties.GatewayAddresses.Any
                    (
                        g => g.Address.ToString() == interfaceRoute.dwForwardNextHop.ToString()
                    );

                    if (isOpenVpnRoute || isOpenVpnWan)
                    {
                        Win32Error error = NetworkNativeMethods.DeleteIpForwardEntry(ref interfaceRoute);

                        // ERROR_NOT_FOUND is ignored, since a route that is already gone needs no
                        // warning.
                        if (error != Win32Error.NO_ERROR && error != Win32Error.ERROR_NOT_FOUND)
                        {
                            _logger.Warn("OpenVPN route delete error [" + error + "] route: " + interfaceRoute);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }
            finally
            {
                // The buffer stays zero when the method returns before allocating, so it is freed
                // only when it was actually allocated.
                if (fwdTable != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(fwdTable);
                }
            }
        }

        /// <summary>
        /// Reads the row count from the table header, then copies rows from just past the count
        /// field. Each row starts one marshalled row size after the previous one. With a 4-byte
        /// count, 3 rows and 56-byte rows, the rows are read at offsets 4, 60 and 116.
        /// </summary>
        public static Helpers.IKEv2.MIB_IPFORWARDROW[] ReadIpForwardTable(IntPtr tablePtr)
        {
            Helpers.IKEv2.IPForwardTable table = (Helpers.IKEv2.IPForwardTable)Marshal.PtrToStructure(tablePtr, typeof(Helpers.IKEv2.IPForwardTable));
            Helpers.IKEv2.MIB_IPFORWARDROW[] rows = new Helpers.IKEv2.MIB_IPFORWARDROW[table.Size];

            IntPtr rowPtr = new IntPtr(tablePtr.ToInt64() + Marshal.SizeOf(table.Size));
            for (int i = 0; i < table.Size; ++i)
            {
                rows[i] = (Helpers.IKEv2.MIB_IPFORWARDROW)Marshal.PtrToStructure(rowPtr, typeof(Helpers.IKEv2.MIB_IPFORWARDROW));
                rowPtr = new IntPtr(rowPtr.ToInt64() + Marshal.SizeOf(typeof(Helpers.IKEv2.MIB_IPFORWARDROW)));
            }
            return rows;
        }

        private async Task<string> GenerateVpnFile()
        {
            return await OpenVpnConfig.Generate(Path.Combine(ConfigDirectory, $"{ServerName}.ovpn"), ServerIp, ServerName, Protocol, Port, UseDcoDevice.GetValueOrDefault(), ScrambleWord).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the driver helper with the arguments joined by spaces and waits for it with no time
        /// limit. The result is true only when the process started and exited with code 0.
        /// </summary>
        private static bool StartTapInstallerWithArgument(params string[] arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo(Path.Combine(Common.Helpers.AboutApp.ExeFolder, "WinClient.VPN.OpenVpnDrivers.exe")) { CreateNoWindow = true, Arguments = string.Join(" ", arguments) });
            process?.WaitForExit();

            return process is { ExitCode: 0 };
        }

        public Common.Entities.VPN.IVPNInfo GetInfo()
        {
            // The scramble word is reported only as present or absent.
            return new Common.Entities.VPN.OpenVPNInfo(UseDcoDevice.GetValueOrDefault(), Protocol, Port, !string.IsNullOrEmpty(ScrambleWord));
        }

        #endregion Methods
    }
}

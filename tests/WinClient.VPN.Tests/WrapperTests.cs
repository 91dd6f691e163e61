/*
 * Runs the VPN protocol wrappers end to end against local processes. OpenVPN connects and
 * disconnects with the first account from accounts.tsv, IKEv2 dials and hangs up a phonebook
 * entry, and a WireGuard connect fails because there is no Windows service manager. Further tests
 * check the generated OpenVPN and WireGuard config text, reading of the WireGuard ring log,
 * adapter-name matching in TunnelConfig, and ManagementPort's choice of port. A fake backend
 * covers the WireGuard logout path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.VPN;
using WinClient.VPN;
using WinClient.VPN.Wrappers;
using WinClient.VPN.Wrappers.Helpers;
using Xunit;

// The wrappers share the config directory and kill each other's leftover processes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClient.VPN.Tests
{
    public class OpenVPNTests
    {
        /// <summary>The first account seeded in the backend stand-in's data file.</summary>
        internal static string[] SeededAccount()
        {
            // Walks up from the test binary folder to the one holding the accounts data, then
            // returns the first line not starting with #, split on tabs. Callers use column 0 as
            // username and column 1 as password.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "BackendStandIn")))
                folder = folder.Parent;
            return File.ReadLines(Path.Combine(folder.FullName, "stubs", "BackendStandIn", "data", "accounts.tsv"))
                .First(line => !line.StartsWith("#")).Split('\t');
        }

        /// <summary>
        /// Fixed server address and name. useDco defaults to false and the last argument is null.
        /// </summary>
        private static OpenVPN Wrapper(string username, string password, bool? useDco = false) =>
            new OpenVPN("127.0.0.1", "defra1", username, password, "UDP", "1194", new ManagementPort().Generate, useDco, null);

        /// <summary>
        /// Tests use this name match to tell whether the OpenVPN process still runs.
        /// </summary>
        private static bool StandInRuns() => Process.GetProcessesByName("torneriaopenvpn").Length > 0;

        [Fact]
        public async Task Connect_WithAccountCredentials_ConnectsAndDisconnectEndsTheProcess()
        {
            var account = SeededAccount();
            var vpn = Wrapper(account[0], account[1]);

            var result = await vpn.Connect();

            Assert.True(result.IsConnected);
            Assert.Equal(VPNState.Connected, vpn.CurrentState);
            Assert.True(StandInRuns());

            Assert.True(await vpn.Disconnect());
            Assert.Equal(VPNState.Disconnected, vpn.CurrentState);
            // Disconnect must end the process, not only change the state.
            Assert.False(StandInRuns());
        }

        [Fact]
        public async Task Connect_WithWrongPassword_ReportsWrongLoginAndEndsTheProcess()
        {
            var vpn = Wrapper(SeededAccount()[0], "not-the-password");

            var result = await vpn.Connect();

            Assert.False(result.IsConnected);
            Assert.Equal(ErrorReason.WrongLogin, result.ErrorReason);
            // A refused login must also leave no process behind.
            Assert.False(StandInRuns());
        }

        [Fact]
        public async Task Connect_WithQuotesAndBackslashInUsernameAndPassword_Connects()
        {
            var accounts = Path.GetTempFileName();
            // One account whose username has a single quote and whose password has a single quote,
            // a double quote and a backslash, separated by tabs.
            File.WriteAllText(accounts, "o'brien@example.com\tpa'ss\"wo\\rd\tvpn1\n");
            // The environment variable points the account lookup at this file. It is cleared in
            // finally so later tests read the default accounts.
            Environment.SetEnvironmentVariable("OPENVPN_STANDIN_ACCOUNTS", accounts);
            try
            {
                var vpn = Wrapper("o'brien@example.com", "pa'ss\"wo\\rd");

                Assert.True((await vpn.Connect()).IsConnected);
                Assert.True(await vpn.Disconnect());
            }
            finally
            {
                Environment.SetEnvironmentVariable("OPENVPN_STANDIN_ACCOUNTS", null);
                File.Delete(accounts);
            }
        }

        [Fact]
        public async Task Connect_WithoutPassword_ReportsMissingCredentials()
        {
            // An empty password must give MissingCredentials without starting a process.
            var result = await Wrapper(SeededAccount()[0], "").Connect();

            Assert.Equal(ErrorReason.MissingCredentials, result.ErrorReason);
            Assert.False(StandInRuns());
        }

        [Fact]
        public void Dco_AsksTheInstallerForADcoDevice()
        {
            var vpn = Wrapper("user", "password", true);

            // With useDco true, CreateDevice must write "create dco" as the last line of
            // OpenVpnDrivers.log beside the test binary, and GetInfo must report UseDco.
            Assert.True(vpn.CreateDevice());
            Assert.Equal("create dco", File.ReadLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVpnDrivers.log")).Last());
            Assert.True(((OpenVPNInfo)vpn.GetInfo()).UseDco);
        }

        [Theory]
        [InlineData(false, "", "dev-node \"TorneriaVPN (OpenVPN)\"", "windows-driver tap-windows6", null)]
        [InlineData(true, "", "dev-node \"TorneriaVPN (OpenVPN DCO)\"", "windows-driver ovpn-dco", null)]
        [InlineData(false, "b7Kq29xZ", "dev-node \"TorneriaVPN (OpenVPN)\"", "windows-driver tap-windows6", "scramble xormask b7Kq29xZ")]
        public async Task Config_NamesAdapterDriverServerAndScramble(bool useDco, string scrambleWord, string devNode, string driver, string? scramble)
        {
            var path = Path.GetTempFileName();

            // Generate returns the path it wrote to.
            Assert.Equal(path, await OpenVpnConfig.Generate(path, "10.1.2.3", "defra1", "tcp", "443", useDco, scrambleWord));

            var lines = File.ReadAllLines(path);
            Assert.Contains(devNode, lines);
            Assert.Contains(driver, lines);
            Assert.Contains("proto tcp", lines);
            // Server and port end up in one remote line, and the server name goes into
            // verify-x509-name.
            Assert.Contains("remote 10.1.2.3 443", lines);
            Assert.Contains("verify-x509-name defra1 name", lines);
            Assert.Contains("auth-user-pass", lines);
            // An empty scramble word writes no scramble line, so FirstOrDefault gives null; a word
            // gives "scramble xormask" followed by that word.
            Assert.Equal(scramble, lines.FirstOrDefault(l => l.StartsWith("scramble")));
            File.Delete(path);
        }
    }

    public class IKEv2Tests
    {
        [Fact]
        public async Task Connect_DialsThePhonebookEntryAndDisconnectHangsUp()
        {
            var account = OpenVPNTests.SeededAccount();
            var vpn = new IKEv2("127.0.0.1", account[0], account[1]);

            var result = await vpn.Connect();

            Assert.True(result.IsConnected);
            Assert.Equal(VPNState.Connected, vpn.CurrentState);
            // A connected entry must exist and report connected before the hang-up is checked.
            Assert.True(vpn.CheckExist());
            Assert.True(await vpn.CheckIsConnected());

            Assert.True(await vpn.Disconnect());
            Assert.False(await vpn.CheckIsConnected());
            Assert.Equal(VPNState.Disconnected, vpn.CurrentState);
            // DeleteDevice removes the entry, so CheckExist is false afterwards.
            Assert.True(vpn.DeleteDevice());
            Assert.False(vpn.CheckExist());
        }

        [Fact]
        public async Task Connect_AfterAnEarlierConnectWasCancelled_ReportsSuccess()
        {
            var account = OpenVPNTests.SeededAccount();
            // A Canceled reason left from an earlier attempt must not make this connect fail, and
            // IsError must be false after it succeeds.
            var vpn = new IKEv2("127.0.0.1", account[0], account[1]) { ErrorReason = ErrorReason.Canceled };

            var result = await vpn.Connect();

            Assert.True(result.IsConnected);
            Assert.False(vpn.IsError);
            Assert.True(await vpn.Disconnect());
        }

        [Fact]
        public async Task Connect_WithWrongPassword_IsRefused()
        {
            var vpn = new IKEv2("127.0.0.1", OpenVPNTests.SeededAccount()[0], "not-the-password");

            var result = await vpn.Connect();

            Assert.False(result.IsConnected);
            // Unlike OpenVPN's WrongLogin, a refused IKEv2 login reports ConnectingError.
            Assert.Equal(ErrorReason.ConnectingError, result.ErrorReason);
            Assert.False(await vpn.CheckIsConnected());
        }

        [Fact]
        public async Task Connect_WithoutCredentials_ReportsBadCredentials()
        {
            // Empty credentials give BadCredentials and nothing connected.
            var vpn = new IKEv2("127.0.0.1", "", "");

            var result = await vpn.Connect();

            Assert.False(result.IsConnected);
            Assert.Equal(ErrorReason.BadCredentials, result.ErrorReason);
            Assert.False(await vpn.CheckIsConnected());
        }
    }

    public class WireguardTests
    {
        [Fact]
        public async Task Connect_WithoutTheWindowsServiceManager_ReportsServiceBroken()
        {
            var vpn = new Wireguard("peerKey=", "privateKey=", "127.0.0.1:51820", "10.8.0.2", "25");

            // IsError starts false, so the true value asserted later comes from the failed
            // connect.
            Assert.False(vpn.IsError);

            var result = await vpn.Connect();

            Assert.False(result.IsConnected);
            Assert.Equal(ErrorReason.WireguardServiceBroken, result.ErrorReason);
            Assert.Equal(VPNState.Error, vpn.CurrentState);
            Assert.True(vpn.IsError);
            // No config file may be left at ConfigFilePath after the failure.
            Assert.False(File.Exists(Wireguard.ConfigFilePath));
        }

        [Fact]
        public async Task Logout_AfterTheConnectEndedInError_IsSent()
        {
            var backend = new LoginBackend();
            var integration = new WireguardIntegration(backend);
            // The login must return a session from the fake backend before the logout is tried.
            Assert.NotNull(await integration.ExternalLogin(new VpnServer { IpAddress = "127.0.0.1", Name = "defra1" }));

            // The state function returns Error, and the logout must still call the backend's
            // WireguardLogout.
            await integration.ExternalLogout(() => VPNState.Error);

            // The 5-second delay bounds the wait; the next assert decides whether the logout
            // happened.
            await Task.WhenAny(backend.LoggedOut.Task, Task.Delay(5000));
            Assert.True(backend.LoggedOut.Task.IsCompleted);
        }

        /// <summary>Hands out one WireGuard session and records its logout.</summary>
        private class LoginBackend : API.Interfaces.IBackendService
        {
            /// <summary>
            /// WireguardLogout completes this; TrySetResult keeps a second logout from throwing.
            /// </summary>
            public readonly TaskCompletionSource<bool> LoggedOut = new();
            /// <summary>
            /// The accessors do nothing, so handlers are never stored.
            /// </summary>
            public event Func<bool> AskUseUnsecuredConnections { add { } remove { } }
            /// <summary>
            /// Returns a session with fixed keys and port whose server address is the one asked
            /// for.
            /// </summary>
            public Task<WireguardLogin> WireguardLogin(string address) => Task.FromResult(new WireguardLogin
            {
                Status = "OK", WGIPAddress = "10.8.0.2", WGPrivateKey = "privateKey=", WGPublicKey = "publicKey=",
                ServerIPAddress = address, ServerListeningPort = 51820, ServerPublicKey = "peerKey="
            });
            public Task<WireguardResponse> WireguardLogout(string address, string clientAddress, string publicKey)
            {
                LoggedOut.TrySetResult(true);
                return Task.FromResult(new WireguardResponse { Status = "OK" });
            }
            /// <summary>
            /// Members these tests never reach return null or false.
            /// </summary>
            public Task<AuthorizationAnswer> Login(string username, string password) => Task.FromResult<AuthorizationAnswer>(null);
            public Task<CreateFreemium> CreateFreemium(string email) => Task.FromResult<CreateFreemium>(null);
            public Task<Common.Entities.Customer.CustomerMessage> GetCustomerData() => Task.FromResult<Common.Entities.Customer.CustomerMessage>(null);
            public Task<System.Collections.Generic.List<VpnServer>> Servers() => Task.FromResult<System.Collections.Generic.List<VpnServer>>(null);
            public Task<IpGeo> IpGeo() => Task.FromResult<IpGeo>(null);
            public Task<CheckExposed> CheckExposed() => Task.FromResult<CheckExposed>(null);
            public Task<BaseModel> ConnectionSuccessful(string address) => Task.FromResult<BaseModel>(null);
            public Task<System.Collections.Generic.IDictionary<string, Common.Entities.ControlTower.ThreatCategory>> GetThreatCategories() =>
                Task.FromResult<System.Collections.Generic.IDictionary<string, Common.Entities.ControlTower.ThreatCategory>>(null);
            public Task<Common.Entities.ControlTower.CheckedThreatCategories> GetCheckedThreatCategories() => Task.FromResult<Common.Entities.ControlTower.CheckedThreatCategories>(null);
            public Task<Common.Entities.ControlTower.BlockStatistic[]> GetBlockStatistics() => Task.FromResult<Common.Entities.ControlTower.BlockStatistic[]>(null);
            public Task<bool> UpdateCustomerGroups(bool adds, params string[] groupIds) => Task.FromResult(false);
            public Task<bool> UpdateCustomerExternalAddress(string deviceId, string address) => Task.FromResult(false);
            public Task<Common.Entities.ControlTower.DnsStatus> GetDnsSettings() => Task.FromResult<Common.Entities.ControlTower.DnsStatus>(null);
            public Task<Common.Entities.ControlTower.PublicDnsServer[]> GetDnsServers() => Task.FromResult<Common.Entities.ControlTower.PublicDnsServer[]>(null);
        }

        [Fact]
        public void Config_HasKeysAddressDnsRoutesEndpointAndKeepalive()
        {
            var vpn = new Wireguard("peerKey=", "privateKey=", "127.0.0.1:51820", "10.8.0.2", "25");
            var path = Path.GetTempFileName();

            // GenerateConfigWireguard is non-public, so it is called through reflection with the
            // target path.
            typeof(Wireguard).GetMethod("GenerateConfigWireguard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(vpn, new object[] { path });

            // The address gets /32, and keepalive comes from the last constructor argument, 25.
            // The two /1 halves of each family cover every IPv4 and IPv6 address. Lines are joined
            // by \n only, with no trailing newline.
            Assert.Equal(
                "[Interface]\nPrivateKey = privateKey=\nAddress = 10.8.0.2/32\nDNS = 198.18.0.1,198.18.0.2\n\n" +
                "[Peer]\nPublicKey = peerKey=\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1\nEndpoint = 127.0.0.1:51820\nPersistentKeepalive = 25",
                File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void RingLog_IsReadOldestFirstFromTheNextSlotSkippingEmptySlots()
        {
            var path = Path.GetTempFileName();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The first value in the file; the reader defines what it must be.
                writer.Write(0xbadbabeu);
                // A counter of 2050 wraps to slot 2050 mod 2048 = 2, so reading starts there.
                writer.Write(2048u + 2u); // the writer's counter wraps: slot 2 is the next to write
                // Each of the 2048 slots holds an 8-byte timestamp followed by 512 bytes of
                // zero-padded UTF-8 text.
                for (var slot = 0; slot < 2048; slot++)
                {
                    var text = slot switch { 0 => "second", 1 => "third", 2047 => "first", _ => null };
                    // A timestamp of zero marks an empty slot. Filled slots get a nonzero value
                    // that grows with the slot number.
                    writer.Write(text == null ? 0L : 1700000000000000000L + slot);
                    var bytes = new byte[512];
                    System.Text.Encoding.UTF8.GetBytes(text ?? "").CopyTo(bytes, 0);
                    writer.Write(bytes);
                }
            }

            var logger = new Wrappers.Helpers.Wireguard.RingLogger(path);
            // Starting at slot 2, slots 2 to 2046 are empty and skipped, then slot 2047 gives
            // "first", and the read wraps to slot 0 for "second" and slot 1 for "third".
            var lines = logger.ReadLines();
            // Closing releases the file before it is deleted.
            logger.Close();

            // Each line is a timestamp, then ": ", then the text; everything up to the first ": "
            // is stripped before comparing.
            Assert.Equal(new[] { "first", "second", "third" }, lines.Select(l => l.Substring(l.IndexOf(": ", StringComparison.Ordinal) + 2)));
            Assert.StartsWith("2023-11-14 22:13:20", lines[0]);
            File.Delete(path);
        }
    }

    public class TunnelConfigTests
    {
        [Theory]
        [InlineData("TorneriaVPN (OpenVPN)", Common.Enums.VPNType.OpenVPN, true)]
        [InlineData("TorneriaVPN (OpenVPN DCO)", Common.Enums.VPNType.OpenVPN, true)]
        [InlineData("TorneriaVPN_Wireguard", Common.Enums.VPNType.Wireguard, true)]
        [InlineData("CalroNex (IKEv2)", Common.Enums.VPNType.IKEv2, true)]
        [InlineData("CalroNex (IKEv2) 2", null, true)]
        [InlineData("TorneriaVPN_Wireguard", Common.Enums.VPNType.OpenVPN, false)]
        [InlineData("eth0", null, false)]
        [InlineData("", null, false)]
        public void ContainsTunnelName_MatchesOurAdapterNamesByType(string adapterName, Common.Enums.VPNType? type, bool expected)
        {
            // Each of the four adapter names matches its own type, and the Wireguard name does not
            // match OpenVPN. A null type still accepts the IKEv2 name with " 2" appended, while
            // eth0 and the empty name match nothing.
            Assert.Equal(expected, TunnelConfig.ContainsTunnelName(adapterName, type));
        }

        [Fact]
        public void ManagementPort_IsInItsRangeAndNotListenedOn()
        {
            // Binds every free loopback port from 34000 to 34499 and keeps the listeners open
            // during the checks; a port already in use throws and is skipped.
            var listeners = Enumerable.Range(34000, 500).Select(port =>
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                try { listener.Start(); return listener; }
                catch (System.Net.Sockets.SocketException) { return null; }
            }).Where(l => l != null).ToList();
            try
            {
                var taken = listeners.Select(l => ((System.Net.IPEndPoint)l.LocalEndpoint).Port).ToList();
                // Twenty draws must each fall in 34000 to 35000 inclusive and avoid every port
                // held above. With the bindable ports below 34500 occupied, a draw that ignored
                // listeners would likely land on one.
                for (var i = 0; i < 20; i++)
                {
                    var port = new ManagementPort().Generate;
                    Assert.InRange(port, 34000, 35000);
                    Assert.DoesNotContain(port, taken);
                }
            }
            finally
            {
                // Runs in finally so the ports are freed even when an assert fails.
                listeners.ForEach(l => l.Stop());
            }
        }
    }
}

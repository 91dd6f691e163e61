/*
 * Starts one ServiceClass for the whole test class through an xUnit class fixture and drives it
 * over named pipes. Each test sends an IPC message on the service's pipe and waits for the text
 * answer the service sends back to a second pipe that the fixture serves. Answers queue in arrival
 * order, and before each test the constructor drains late answers and clears the in-memory log.
 * The log keeps bare message text, so tests can check which branch a handler logged. The tests
 * cover OpenVPN, kill switch, WireGuard, split tunnelling, app update, power events and Stop
 * against that single running service.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NamedPipeWrapper;
using NLog.Targets;
using Topshelf;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.InterProcess;
using WinClient.VPN.Wrappers.Helpers;
using Xunit;

namespace WinClient.Service.Tests
{
    /// <summary>
    /// Starts the real ServiceClass on its pipe, sends each message as the client's PipeClient does
    /// and reads the answer on the reply pipe the client's PipeServer listens on.
    /// </summary>
    public class ServiceClassPipeTests : IClassFixture<ServiceClassPipeTests.RunningService>
    {
        private readonly RunningService _service;

        /// <summary>
        /// xUnit builds a new test class instance for each test but passes the same fixture, so
        /// this runs before every test.
        /// </summary>
        public ServiceClassPipeTests(RunningService service)
        {
            _service = service;
            // Takes answers with a 100 ms wait until none arrive, so an answer left over from a
            // previous test is not read as this test's answer.
            while (_service.NextReply(100) != null)
            {
                // A late answer of an earlier test.
            }

            // Clears the log so that branch and trace checks see only this test's lines.
            _service.Log.Logs.Clear();
        }

        public sealed class RunningService : IDisposable
        {
            /// <summary>
            /// Holds answers in arrival order until NextReply takes them.
            /// </summary>
            private readonly BlockingCollection<string> _replies = new BlockingCollection<string>();
            /// <summary>
            /// Started in the constructor before the service, so a listener already exists when the
            /// service sends its first answer.
            /// </summary>
            private readonly NamedPipeServer<string> _userInterface = new NamedPipeServer<string>("TorneriaVPN.WPF");

            public RunningService()
            {
                // Log's initializer runs before this constructor body, so the target exists when
                // the rule is added.
                var configuration = ApplicationDataManager.Instance.Configuration;
                configuration.AddRuleForAllLevels(Log);
                ApplicationDataManager.Instance.Configuration = configuration;

                // Only the answer text is kept; the connection argument is not used.
                _userInterface.ClientMessage += (connection, reply) => _replies.Add(reply);
                _userInterface.Start();
                // The Stop test calls Start again on this same instance, so later tests still find
                // the service running.
                Service.Start();
            }

            public ServiceClass Service { get; } = new ServiceClass();

            /// <summary>
            /// The layout logs only the message, so tests can compare whole lines such as "[KS]
            /// [OFF]".
            /// </summary>
            public MemoryTarget Log { get; } = new MemoryTarget { Layout = "${message}" };

            /// <summary>
            /// As PipeClient.Send: connects, pushes the message and keeps the pipe open until an
            /// answer comes or the message's timeout has passed.
            /// </summary>
            public string Send(IIPCMessage message)
            {
                // Connects to the service's pipe on the local machine ("."); disposing the client
                // after the answer closes the pipe.
                using (var client = new NamedPipeClient<IIPCMessage>("TorneriaVPN", "."))
                {
                    client.Start();
                    // The result of the wait is not checked; the message is pushed either way.
                    client.WaitForConnection(1000);
                    client.PushMessage(message);
                    // Waits as long as the message type's own timeout. A null return means no
                    // answer came in time, and the callers' equality checks then fail.
                    return NextReply(IPCMessageHelper.GetMillisecondsTimeout(message));
                }
            }

            public string NextReply(int millisecondsTimeout = 10000)
            {
                // Blocks for up to the timeout, 10000 ms by default, and returns null when nothing
                // arrives.
                return _replies.TryTake(out var reply, millisecondsTimeout) ? reply : null;
            }

            public void Dispose()
            {
                // The Stop test shows that Stop sends answers, so the reply server is stopped only
                // after the service.
                Service.Stop();
                _userInterface.Stop();
            }
        }

        /// <summary>
        /// Builds a connect message from the first line of accounts.tsv that does not start with #.
        /// Column 2 goes into the third constructor argument, and column 1 is the password unless a
        /// password is passed in.
        /// </summary>
        private static IPCMessageOpenVPN OpenVpnMessage(string password = null)
        {
            // The OpenVPN stand-in accepts the backend stand-in's seeded accounts.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders from the test binary folder. If no ancestor holds stubs,
            // folder becomes null and the next check throws.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }

            var account = File.ReadAllLines(Path.Combine(folder.FullName, "stubs", "BackendStandIn", "data", "accounts.tsv"))
                .First(line => !line.StartsWith("#")).Split('\t');
            // Each message gets a fresh port from ManagementPort.
            return new IPCMessageOpenVPN("127.0.0.1", "standin", account[2], password ?? account[1], "UDP", "1194", false,
                new ManagementPort().Generate, string.Empty);
        }

        /// <summary>
        /// Matches by process name only, so any process of that name on the machine counts.
        /// </summary>
        private static bool OpenVpnRunning => Process.GetProcessesByName("TorneriaOpenVPN").Any();

        [Fact]
        public void OpenVpn_ConnectWithSeededAccount_ThenDisconnect()
        {
            Assert.Equal("CONNECTED", _service.Send(OpenVpnMessage()));
            // The connect answer must come only once the OpenVPN process is running.
            Assert.True(OpenVpnRunning);

            Assert.Equal("DISCONNECTED", _service.Send(new IPCMessageDisconnectOpenVPN()));
            // The disconnect answer must come only after that process has ended.
            Assert.False(OpenVpnRunning);
        }

        [Fact]
        public void OpenVpn_WrongPassword_AnswersError()
        {
            Assert.Equal("ERROR", _service.Send(OpenVpnMessage("wrong-password")));
            Assert.False(OpenVpnRunning);
        }

        [Theory]
        [InlineData(KillSwitchState.On, "[KS] [ON] Block all")]
        [InlineData(KillSwitchState.LeakProtection, null)]
        [InlineData(KillSwitchState.Off, "[KS] [OFF]")]
        public void KillSwitch_EachStateRunsItsOwnBranchAndIsAnswered(KillSwitchState state, string? trace)
        {
            // One loopback address is passed in settings; the same settings are used for all three
            // states.
            var settings = new KillSwitchSettings(true, new[] { "127.0.0.1" }, null, true);

            // The answer echoes the message's KillSwitchCommand constant.
            Assert.Equal(IPCMessageKillSwitch.KillSwitchCommand, _service.Send(new IPCMessageKillSwitch(state, settings)));
            var branchTraces = _service.Log.Logs.Where(line => line.StartsWith("[KS]")).ToList();
            // On and Off each log exactly one [KS] line naming their branch, while LeakProtection
            // logs none, so the filtered list must be empty.
            Assert.Equal(trace == null ? new string[0] : new[] { trace }, branchTraces);
        }

        [Fact]
        public void Wireguard_ConnectAnswersWhatThisMachineGives_ThenDisconnect()
        {
            // No Windows service control manager here: the wrapper reports its service as broken.
            Assert.Equal("WG.False.WireguardServiceBroken",
                _service.Send(new IPCMessageWireguard("cHVibGlj", "cHJpdmF0ZQ==", "127.0.0.1:51820", "10.8.0.2", "25")));

            // A WireGuard disconnect still answers KILLSWITCH.COMPLETE after the failed connect.
            Assert.Equal("KILLSWITCH.COMPLETE", _service.Send(new IPCMessageWireguard(false)));
        }

        [Fact]
        public void RemoveAdapter_WithoutAdapter_IsAnswered()
        {
            Assert.Equal("OpenVPN.RemoveAdapter",
                _service.Send(new IPCMessageOpenVPNRemoveAdapter("user", "password", "UDP", "1194", 34567)));
        }

        [Fact]
        public void WireguardDisconnectAndRemoveAdapter_KeepTheLiveConnectionForItsDisconnect()
        {
            // Puts a WireGuard disconnect before the OpenVPN connect and a RemoveAdapter after it.
            // The OpenVPN disconnect that follows must still reach the live connection, which the
            // log line proves.
            Assert.Equal("KILLSWITCH.COMPLETE", _service.Send(new IPCMessageWireguard(false)));
            Assert.Equal("CONNECTED", _service.Send(OpenVpnMessage()));
            // The RemoveAdapter answer is not checked; only its effect on the later disconnect
            // matters.
            _service.Send(new IPCMessageOpenVPNRemoveAdapter("user", "password", "UDP", "1194", 34567));
            _service.Log.Logs.Clear();

            // The log is cleared just before, so the checked line can only come from this
            // disconnect.
            Assert.Equal("DISCONNECTED", _service.Send(new IPCMessageDisconnectOpenVPN()));
            Assert.Contains("Start OpenVPN Disconnect", _service.Log.Logs);
        }

        [Fact]
        public void AddRouteIKEv2_IsAnswered()
        {
            Assert.Equal("IKEv2:AddRoute", _service.Send(new IPCMessageAddRouteIKEv2()));
        }

        [Theory]
        [InlineData(true, "[UP]")]
        [InlineData(false, "[DOWN]")]
        public void SplitTunnelingChange_TurnsTheTunnelUpOrDownAndIsAnswered(bool enabled, string action)
        {
            var message = new IPCMessageSplitTunneling
            {
                IsEnabled = enabled,
                TunnelMode = SplitTunnelingMode.InternetOnly,
                ConnectionEvent = ConnectionEvent.Connected,
                Apps = new[] { "/usr/bin/app" },
                Websites = new[] { "example.test" },
            };

            // The answer is the same for both directions; only the log shows which one ran.
            Assert.Equal("SplitTunneling", _service.Send(message));
            // Enabled logs a line containing "[UP]", and disabled logs one containing "[DOWN]".
            Assert.Contains(_service.Log.Logs, line => line.Contains("SplitTunneling " + action));
        }

        [Fact]
        public void AppUpdate_WithMissingFile_IsAnswered()
        {
            // A file name expected to be absent from the temp folder.
            var missing = Path.Combine(Path.GetTempPath(), "missing-update.msi");

            Assert.Equal(IPCMessageAppUpdate.AppUpdateCommand, _service.Send(new IPCMessageAppUpdate(missing)));
        }

        [Fact]
        public void ResumeWithoutTheClientRunning_DropsKillSwitchAndConnection()
        {
            Assert.Equal("CONNECTED", _service.Send(OpenVpnMessage()));

            // Calls the power handler directly with a resume code. With no client answering, the
            // service is expected to turn the kill switch off and end OpenVPN.
            Assert.True(_service.Service.PowerEvent(null, new PowerEventArguments(PowerEventCode.ResumeSuspend)));

            // Polls every 100 ms for up to 10 seconds, since the process may end after PowerEvent
            // returns.
            var deadline = DateTime.Now.AddSeconds(10);
            while (OpenVpnRunning && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.False(OpenVpnRunning);
            Assert.Contains("[KS] [OFF]", _service.Log.Logs);
        }

        [Fact]
        public void Stop_DisconnectsWhatIsUpBeforeItReturns()
        {
            Assert.Equal("CONNECTED", _service.Send(OpenVpnMessage()));

            // Stop is called directly. The process must already be gone when it returns, and both
            // answers must arrive in this order.
            _service.Service.Stop();
            try
            {
                Assert.False(OpenVpnRunning);
                Assert.Equal("DISCONNECTED", _service.NextReply(2000));
                Assert.Equal("KILLSWITCH.COMPLETE", _service.NextReply(2000));
            }
            finally
            {
                // Runs in finally so later tests find the service running even when an assert here
                // fails.
                _service.Service.Start();
            }
        }
    }
}

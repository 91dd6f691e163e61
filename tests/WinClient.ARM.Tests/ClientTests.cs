/*
 * Unit tests of client parts that need no backend: the pipe server that turns the service's text
 * replies into a VPN state and error reason, the split-tunneling lists kept in config, the
 * messages sent for push actions, and traffic texts. After each reply the pipe server must cancel
 * its TokenSource, which is what ends a caller's wait. The push test records messages from the
 * process-wide WeakReferenceMessenger.Default and unregisters its handlers before asserting.
 */
using System.Collections.Generic;
using System.Threading;
using Cometd.Bayeux.Client;
using Cometd.Common;
using CommunityToolkit.Mvvm.Messaging;
using NamedPipeWrapper;
using Newtonsoft.Json.Linq;
using WinClient.Common.Entities;
using WinClient.Helpers;
using WinClient.Helpers.Pipe;
using WinClient.Messages;
using WinClient.Models;
using WinClient.Models.Caches;
using WinClient.Providers;
using WinClient.Serenity;
using WinClient.VPN;
using Xunit;

namespace WinClient.ARM.Tests
{
    public class ClientTests
    {
        [Fact]
        public void PipeServer_ReplyOnTheServicesReplyPipe_EndsTheWaitWithItsState()
        {
            using var pipeServer = new PipeServer { TokenSource = new CancellationTokenSource(), CurrentState = VPNState.Connecting };

            // As the service answers (ServiceClass.SendResultToUI).
            using (var client = new NamedPipeClient<string>("TorneriaVPN.WPF", "."))
            {
                client.Start();
                // Waits up to one second for the connection before pushing the reply.
                client.WaitForConnection(1000);
                client.PushMessage("CONNECTED");
                // The wait ends only when PipeServer cancels its token after handling the reply;
                // five seconds bounds the test.
                Assert.True(pipeServer.TokenSource.Token.WaitHandle.WaitOne(5000));
                client.Stop();
            }

            Assert.Equal(VPNState.Connected, pipeServer.CurrentState);
        }

        /// <summary>
        /// For WG replies, True must map to Connected and False to Error with the reason from the
        /// last part; KILLSWITCH.COMPLETE cancels the wait but leaves the state Connecting.
        /// </summary>
        [Theory]
        [InlineData("ERROR", VPNState.Error, ErrorReason.None)]
        [InlineData("DISCONNECTED", VPNState.Disconnected, ErrorReason.None)]
        [InlineData("WG.True.None", VPNState.Connected, ErrorReason.None)]
        [InlineData("WG.False.ServiceNotRunning", VPNState.Error, ErrorReason.ServiceNotRunning)]
        [InlineData("KILLSWITCH.COMPLETE", VPNState.Connecting, ErrorReason.None)]
        public void PipeServer_MapsEachReply(string reply, VPNState state, ErrorReason reason)
        {
            using var pipeServer = new PipeServer { TokenSource = new CancellationTokenSource(), CurrentState = VPNState.Connecting };

            // Calls the handler directly, without a pipe.
            pipeServer.OnMessage(reply);

            Assert.True(pipeServer.TokenSource.IsCancellationRequested);
            Assert.Equal(state, pipeServer.CurrentState);
            Assert.Equal(reason, pipeServer.ErrorReason);
        }

        [Fact]
        public void SplitTunnelingLists_AreKeptInConfig()
        {
            var config = new MemoryConfig();
            new SplitTunnelingCache(config).Execute(s =>
            {
                s.AddPath(@"C:\Apps\Browser.exe");
                // The same path in another case is not added again, so only the first spelling is
                // kept.
                s.AddPath(@"c:\apps\browser.exe");
                // Both sites join the website list; only the one added with true counts as
                // selected.
                s.AddSite("example.com", true);
                s.AddSite("example.org", false);
            });

            // A second cache over the same config must read back what the first stored.
            new SplitTunnelingCache(config).Execute(s =>
            {
                Assert.Equal(new[] { @"C:\Apps\Browser.exe" }, s.UserSelectedApps);
                Assert.Equal(new[] { "example.com", "example.org" }, s.UserWebsites);
                Assert.Equal(new[] { "example.com" }, s.UserSelectedWebsites);
            });
        }

        [Theory]
        [InlineData("OUT_TRAFFIC", "DisconnectMessage OutTrafficMessage")]
        [InlineData("OUT_PERIOD", "DisconnectMessage OutPeriodMessage")]
        [InlineData("CONNLIMIT2", "ConnectionLimitMessage UpdateOverquotaMessage")]
        [InlineData("PASSRESET", "AccountPasswordResetMessage UpdateOverquotaMessage")]
        public void PushActions_BecomeTheMessagesOfTheOverlays(string action, string expected)
        {
            var customer = new CustomerInfoProvider(new MemoryConfig(), new ServersBackend(null));
            // Subscribed so that any messages it sends for this customer are recorded along with
            // the listener's.
            new BackendEventBroadcaster(customer).Subscribe();
            IMessageListener listener = new UserFireflyEventsListener(new MemoryConfig(), null, customer);
            var sent = new List<string>();
            var messenger = WeakReferenceMessenger.Default;
            // The list is the recipient, so one UnregisterAll(sent) later removes all six
            // handlers.
            messenger.Register<List<string>, DisconnectMessage>(sent, (r, m) => r.Add(m.GetType().Name));
            messenger.Register<List<string>, OutTrafficMessage>(sent, (r, m) => r.Add(m.GetType().Name));
            messenger.Register<List<string>, OutPeriodMessage>(sent, (r, m) => r.Add(m.GetType().Name));
            messenger.Register<List<string>, ConnectionLimitMessage>(sent, (r, m) => r.Add(m.GetType().Name));
            messenger.Register<List<string>, AccountPasswordResetMessage>(sent, (r, m) => r.Add(m.GetType().Name));
            messenger.Register<List<string>, UpdateOverquotaMessage>(sent, (r, m) => r.Add(m.GetType().Name));

            // A push on channel /c with the single action under test and an empty customer object.
            listener.OnMessage(null, new Message(JObject.Parse("{channel:'/c', data:{subject:'s', actions:['" + action + "'], customer:{}}}")));
            messenger.UnregisterAll(sent);

            // Names are recorded in send order, so the order in the expected text matters.
            Assert.Equal(expected, string.Join(" ", sent));
        }

        [Theory]
        [InlineData(999, "999 B")]
        [InlineData(1536000, "1.54 MB")]
        [InlineData(2000000000000000, "2000 TB")]
        public void TrafficBytes_AsText(long bytes, string expected)
        {
            // Commas become dots so the check does not depend on the culture's decimal sign;
            // 1536000 bytes shows as 1.54 MB, so units step by 1000.
            Assert.Equal(expected, TrafficUsageUtils.GetBytesString(bytes).Replace(',', '.'));
        }

        /// <summary>
        /// 7.3 GB used of 10 GB leaves 2.7, shown as 3 GB; 0.5 GB left gives the text for under 1
        /// GB; nothing left gives OutOfData.
        /// </summary>
        [Theory]
        [InlineData(7_300_000_000, 10_000_000_000, "{0}", 3)]
        [InlineData(9_500_000_000, 10_000_000_000, "TrafficLess1Gb", 0)]
        [InlineData(10_000_000_000, 10_000_000_000, "OutOfData", 0)]
        public void TrafficLeft_AsText(long used, long total, string key, int gigabytes)
        {
            // The expected text comes from the same resources, so the check holds in whichever UI
            // culture the test runs.
            var expected = key == "{0}"
                ? string.Format(Resources.Localization.TrafficGb, gigabytes)
                : Resources.Localization.ResourceManager.GetString(key);

            // Keeps a missing resource from passing as two empty strings.
            Assert.False(string.IsNullOrEmpty(expected));
            Assert.Equal(expected, TrafficManagerModel.GetTrafficText(used, total));
        }
    }
}

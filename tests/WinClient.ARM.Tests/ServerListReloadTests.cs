/*
 * Covers three flows around reloading server data. The first clears favourites on a list that is
 * already built. The second picks the best location from a reloaded list whose latencies were not
 * measured again. The third checks the traffic figure when a customer push arrives without traffic
 * numbers. Each test wires the real services to the fakes and to a private VPN double that reports
 * a state and a byte count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cometd.Bayeux.Client;
using Cometd.Common;
using Newtonsoft.Json.Linq;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Entities.VPN;
using WinClient.Helpers;
using WinClient.Models;
using WinClient.Models.Caches;
using WinClient.Providers;
using WinClient.Serenity;
using WinClient.Services.Location;
using WinClient.Services.ServersList;
using WinClient.Services.VPN;
using WinClient.VPN;
using Xunit;

namespace WinClient.ARM.Tests
{
    public class ServerListReloadTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from an empty in-memory
        /// configuration.
        /// </summary>
        private readonly MemoryConfig _config = new MemoryConfig();

        [Fact]
        public void Favourites_UnstarringTheLastOne_UnmarksTheList()
        {
            var favorites = new FavoriteCitiesService(_config);
            var backend = new List<VpnServer> { Servers.Create("p1", "Paris", "FR", "premium"), Servers.Create("p2", "Paris", "FR", "premium") };
            favorites.Add("Paris", true);
            var servers = new ServiceServersList(_config, new ServersBackend(backend), new CommandLine(), favorites, null).Get(CustomerType.Premium).Result;

            // As the main view model does on FavoriteCityMessage.
            favorites.Remove("Paris", true);
            // Removing the last favourite and marking the same list again must clear the flag on
            // the Paris servers, not leave them as they were.
            favorites.SetValueToServersList(servers);

            Assert.DoesNotContain(servers, s => s.IsFavorite);
        }

        [Fact]
        public void Reload_WithoutMeasuring_KeepsTheLatencyForTheBestLocation()
        {
            // Turning the automatic logic off lets the test choose the algorithm on the next line.
            _config.BestLocationAutomaticallyLogic = false;
            _config.BestLocationAlgorithm = BestLocationAlgorithm.Ping;
            var backend = new List<VpnServer> { Servers.Create("p1", "Paris", "FR", "premium") };
            var serversList = new ServiceServersList(_config, new ServersBackend(backend), new CommandLine(), new FavoriteCitiesService(_config), null);
            serversList.Get(CustomerType.Premium).Result[0].RoundtripTime = 40; // measured while disconnected

            // The reload while connected gets new objects from the backend and measures nothing.
            backend[0] = Servers.Create("p1", "Paris", "FR", "premium");
            var servers = serversList.Get(CustomerType.Premium).Result;
            var customer = new CustomerInfoProvider(_config, new ServersBackend(null));
            // The geo source has no client location, and the provider's backend gives no server
            // list.
            var best = new BestLocation(customer, new FixedGeoData(null), _config).Calculate(servers, CustomerType.Premium).Result;

            Assert.Equal("p1", best?.Name);
        }

        [Fact]
        public void TrafficBar_PushWithoutTrafficFigures_KeepsTheTrafficCountedHere()
        {
            var customer = new CustomerInfoProvider(_config, new ServersBackend(null));
            // 10,000 MB total with 8,000 left means 2,000 MB already used according to the
            // account.
            customer.UpdateData(new CustomerData { ClientType = "FREEMIUM", TrafficTotalMegabytes = 10_000, TrafficLeftMegabytes = 8_000 }, EventPart.Empty);
            var vpn = new TrafficVpn();
            var traffic = new TrafficManagerModel(customer, vpn, new TrafficCache());
            vpn.Report(VPNState.Connected, 0);
            // One session that counted 1,000 MB, reported at disconnect as the tunnel's byte
            // total.
            vpn.Report(VPNState.Disconnected, 1_000L * TrafficUsageUtils.MEGABYTE);

            IMessageListener listener = new UserFireflyEventsListener(_config, null, customer);
            // A push whose customer object is empty, so it carries no traffic figures.
            listener.OnMessage(null, new Message(JObject.Parse("{channel:'/c', data:{subject:'s', customer:{}}}")));

            // 2,000 MB from the account plus the 1,000 MB counted in the session gives the
            // expected 3,000 MB; the empty push must not reset it.
            Assert.Equal(3_000L * TrafficUsageUtils.MEGABYTE, traffic.TrafficValue);
        }

        /// <summary>Reports a state and the tunnel's byte count since connect, as ServiceVPN does.</summary>
        private sealed class TrafficVpn : IServiceVPN
        {
            private long _bytes;

            public event EventHandler<EventArgs> StateChanged;
            public string DownloadMessage => null;
            public VPNState CurrentState { get; private set; }
            public ErrorReason ErrorReason { get; set; }
            public IVPNInfo CurrentVPNInfo => null;
            public string CurrentVpnServerCity { get; set; }

            /// <summary>
            /// The state and byte count are set before StateChanged is raised, so a handler that
            /// reads CurrentState or GetConnectionInfo sees the new values.
            /// </summary>
            public void Report(VPNState state, long bytes)
            {
                CurrentState = state;
                _bytes = bytes;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }

            public ConnectionInfo GetConnectionInfo() => new ConnectionInfo("tun", _bytes, 0, true);
            public Task Connect(VpnServer vpnServer, CancellationToken reconnectToken) => throw new NotSupportedException();
            public Task<bool> IsConnected() => throw new NotSupportedException();
            public Task<bool> Disconnect() => throw new NotSupportedException();
            public Task ForceDisconnect() => throw new NotSupportedException();
            public Task RemoveAdapters() => throw new NotSupportedException();
        }
    }
}

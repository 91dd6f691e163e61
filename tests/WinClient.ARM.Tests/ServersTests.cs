/*
 * Tests the server list service and the best-location picker against a small fixed backend. The
 * list tests call Get on the same backend objects and check tier order and favourite marks kept in
 * the configuration. The best-location tests feed a static list of four located servers to each
 * algorithm and check which one is picked.
 */
using System.Collections.Generic;
using System.Linq;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Providers;
using WinClient.Services.Location;
using WinClient.Services.ServersList;
using Xunit;

namespace WinClient.ARM.Tests
{
    public class ServersTests
    {
        private readonly MemoryConfig _config = new MemoryConfig();

        /// <summary>
        /// Returns new objects on each call, so no test sees marks that another left. In the Get
        /// test, x1 also gets the "Unknown country" that keeps it out of the result.
        /// </summary>
        private static List<VpnServer> Backend() => new List<VpnServer>
        {
            Servers.Create("p1", "Paris", "FR", "premium"),
            Servers.Create("f1", "Berlin", "DE", "freemium"),
            Servers.Create("o1", "Rome", "IT", "overquota"),
            Servers.Create("x1", "Nowhere", "XX", "premium", latitude: 1) // no country: skipped below
        };

        private ServiceServersList ServersList(List<VpnServer> backend) =>
            new ServiceServersList(_config, new ServersBackend(backend), new CommandLine(), new FavoriteCitiesService(_config), null);

        /// <summary>
        /// Premium expects only p1, while Freemium and Overquota expect their own server before p1,
        /// and x1 never appears. The trailing spaces in the expected texts are compared as they
        /// stand.
        /// </summary>
        [Theory]
        [InlineData(CustomerType.Premium, "p1:FR")]
        [InlineData(CustomerType.Freemium, "f1:DE  |p1:FR")]
        [InlineData(CustomerType.Overquota, "o1:IT |p1:FR")]
        public void Get_ListsTheTiersOwnServersFirstThenPremium_EveryTime(CustomerType tier, string expected)
        {
            var backend = Backend();
            backend[3].Country = "Unknown country";
            var serversList = ServersList(backend);

            serversList.Get(tier).Wait();
            var servers = serversList.Get(tier).Result;

            // The second call gets the same backend objects and must not mark them again.
            Assert.Equal(expected, string.Join("|", servers.Select(s => s.Name + ":" + s.CountryCode)));
            // After both Get calls, the backend objects must still hold their original codes, in
            // their original order.
            Assert.Equal(new[] { "FR", "DE", "IT", "XX" }, backend.Select(s => s.CountryCode));
        }

        [Fact]
        public void Favourites_AreKeptInConfigPerTier_AndMarkTheServerList()
        {
            // Each change goes through a new service instance on the same configuration, so the
            // favourites must be read back from the configuration, not from an instance.
            new FavoriteCitiesService(_config).Add("Paris", true);
            new FavoriteCitiesService(_config).Add("Berlin", false);
            new FavoriteCitiesService(_config).Remove("Berlin", false);

            var favorites = new FavoriteCitiesService(_config);
            Assert.True(favorites.IsFavorite("Paris", true));
            Assert.False(favorites.IsFavorite("Paris", false));
            Assert.False(favorites.IsFavorite("Berlin", false));

            // Under the Freemium tier only p1, the Paris server, comes back marked, because Berlin
            // was removed again.
            var servers = ServersList(Backend()).Get(CustomerType.Freemium).Result;
            Assert.Equal(new[] { "p1" }, servers.Where(s => s.IsFavorite).Select(s => s.Name));
        }

        /// <summary>
        /// Static, so the same objects serve every test below. Berlin's round-trip time of 0 counts
        /// as not measured, and madrid is the only premium server.
        /// </summary>
        private static readonly List<VpnServer> Located = new List<VpnServer>
        {
            Servers.Create("paris", "Paris", "FR", "freemium", 90, 48.86, 2.35),
            Servers.Create("tokyo", "Tokyo", "JP", "freemium", 20, 35.68, 139.69),
            Servers.Create("madrid", "Madrid", "ES", "premium", 5, 40.42, -3.70),
            Servers.Create("berlin", "Berlin", "DE", "freemium", 0, 52.52, 13.40)
        };

        /// <summary>
        /// From Hamburg, Berlin is the nearest city. By latency, the free tier gets tokyo (20),
        /// since madrid is premium and berlin's 0 is unmeasured, while premium gets madrid (5). A
        /// preferred country of "fr" beats distance and gives paris.
        /// </summary>
        [Theory]
        [InlineData(BestLocationAlgorithm.GeoLocation, CustomerType.Free, null, "berlin")]
        [InlineData(BestLocationAlgorithm.BestLatency, CustomerType.Free, null, "tokyo")]
        [InlineData(BestLocationAlgorithm.BestLatency, CustomerType.Premium, null, "madrid")]
        [InlineData(BestLocationAlgorithm.GeoLocation, CustomerType.Free, "fr", "paris")]
        public void BestLocation_ByGeoByPingOrPreferredCountry(BestLocationAlgorithm algorithm, CustomerType tier, string bestCountry, string expected)
        {
            _config.BestLocationAutomaticallyLogic = false;
            _config.BestLocationAlgorithm = algorithm;
            var customer = new CustomerInfoProvider(_config, new ServersBackend(null)) { BestCountry = bestCountry };
            // The client is in Hamburg.
            var bestLocation = new BestLocation(customer, new FixedGeoData(new IpGeo { Latitude = 53.55, Longitude = 9.99 }), _config);

            var best = bestLocation.Calculate(Located, tier).Result;

            Assert.Equal(expected, best.Name);
            // The picked server is expected to be a new object, not the entry from the shared
            // static list.
            Assert.NotSame(Located.First(s => s.Name == expected), best);
        }

        [Fact]
        public void BestLocation_ByGeoWithoutClientLocation_FallsBackToPing()
        {
            _config.BestLocationAutomaticallyLogic = false;
            _config.BestLocationAlgorithm = BestLocationAlgorithm.Geo;
            var customer = new CustomerInfoProvider(_config, new ServersBackend(null));

            // With no client location, the geo algorithm is expected to fall back to latency,
            // which gives tokyo at 20.
            var best = new BestLocation(customer, new FixedGeoData(null), _config).Calculate(Located, CustomerType.Freemium).Result;

            Assert.Equal("tokyo", best.Name);
        }

        [Fact]
        public void BestLocation_NearestCityWithoutMeasuredPing_FallsBackToAServer()
        {
            _config.BestLocationAutomaticallyLogic = false;
            _config.BestLocationAlgorithm = BestLocationAlgorithm.NearestAvailableCity;
            _config.LastSelectedCity = "Berlin"; // its server has no latency measured yet
            var customer = new CustomerInfoProvider(_config, new ServersBackend(null));

            var best = new BestLocation(customer, new FixedGeoData(null), _config).Calculate(Located, CustomerType.Freemium).Result;

            // By the coordinates above, paris is nearer to Berlin than tokyo, even though tokyo
            // has the lower latency. The ?. makes a null result fail the assertion instead of
            // throwing.
            Assert.Equal("paris", best?.Name);
        }
    }
}

/*
 * Runs BackendService end to end against the backend process that BackendStandInFixture starts,
 * one process shared by every class in the BackendStandIn collection. Most tests sign in through
 * the fixture's LogIn, which writes the token, login, username and password into the shared Config
 * that BackendService reads, then call the service and check the parsed answers. Request order is
 * checked by taking Mark, the number of logged lines so far, and reading Requests(mark), the
 * "METHOD /path status" lines logged after it. Accounts and Config outlive each test, so state one
 * test leaves can reach the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities.Customer;
using Xunit;

namespace WinClient.API.Tests
{
    /// <summary>
    /// Tests in the same collection share one fixture instance and run one after another, so the
    /// backend process and its Config are shared state.
    /// </summary>
    [Collection("BackendStandIn")]
    public class BackendServiceTests
    {
        /// <summary>
        /// An account the tests expect the backend to hold from the start, with premium tier and
        /// VPN username "vpnpremium".
        /// </summary>
        private const string Premium = "premium@example.test", PremiumPassword = "Premium-Pass1";
        private readonly BackendStandInFixture _standIn;
        private readonly BackendService _backend;

        public BackendServiceTests(BackendStandInFixture standIn)
        {
            _standIn = standIn;
            _backend = standIn.Backend;
            // Config is shared, and Servers_CopyScrambleWordAndFallBackToPlainNames switches it to
            // "DE", so each test starts again from English.
            standIn.Config.AppLanguage = "en";
        }

        [Fact]
        public async Task Login_RightPassword_ProbesSavedEndpointThenReturnsToken()
        {
            // Sets the saved endpoint by hand instead of calling LogIn, so the raw Login call is
            // measured; the expected log shows a probe of that endpoint (POST / answered 403)
            // before the login request.
            _standIn.Config.PreviousUsedEndpoint = _standIn.Endpoint;
            var mark = _standIn.Mark;

            var answer = await _backend.Login(Premium, PremiumPassword);

            Assert.False(string.IsNullOrEmpty(answer.AccessToken));
            Assert.Equal("vpnpremium", answer.Username);
            // After a successful probe the saved endpoint must stay as it was.
            Assert.Equal(_standIn.Endpoint, _standIn.Config.PreviousUsedEndpoint);
            Assert.Equal(new[] { "POST / 403", "POST /v1/login 200" }, _standIn.Requests(mark));
        }

        [Fact]
        public async Task Login_WrongPassword_ReturnsServerReason()
        {
            // A 401 comes back as an answer carrying code and reason, not as an exception, and
            // LogIn stores its null token in Config.
            var answer = await _standIn.LogIn(Premium, "wrong");

            Assert.Null(answer.AccessToken);
            Assert.Equal("401", answer.Code);
            Assert.Equal("Invalid email or password", answer.Reason);
        }

        /// <summary>
        /// Each case leaves one field empty; Login must return null and no request line may appear
        /// after the mark.
        /// </summary>
        [Theory]
        [InlineData("", PremiumPassword)]
        [InlineData(Premium, "")]
        public async Task Login_EmptyField_ReturnsNullWithoutRequest(string login, string password)
        {
            var mark = _standIn.Mark;

            Assert.Null(await _standIn.LogIn(login, password));
            Assert.Empty(_standIn.Requests(mark));
        }

        [Fact]
        public async Task CreateFreemium_NewEmailCanLogIn_SecondTimeGivesServerError()
        {
            // A new address on every run, because accounts persist in the backend process for the
            // whole collection and a second CreateFreemium for the same email fails.
            var email = $"user{Guid.NewGuid():N}@example.test";
            _standIn.Config.PreviousUsedEndpoint = _standIn.Endpoint;

            Assert.True((await _backend.CreateFreemium(email)).Success);
            // The backend writes the generated password to the accounts file; PasswordOf reads the
            // tab-separated line for this email.
            var login = await _standIn.LogIn(email, _standIn.PasswordOf(email));
            var again = await _backend.CreateFreemium(email);

            Assert.False(string.IsNullOrEmpty(login.AccessToken));
            // Runs with the token LogIn just stored, so it reports the new account's tier.
            Assert.Equal(CustomerType.Freemium, (await _backend.GetCustomerData()).Data.GetCustomerType());
            Assert.False(again.Success);
            Assert.Equal("An account with this email already exists", again.Error);
        }

        [Fact]
        public async Task GetCustomerData_GivesAccountAndTier()
        {
            await _standIn.LogIn(Premium, PremiumPassword);

            var customer = await _backend.GetCustomerData();

            Assert.Equal("OK", customer.Status);
            Assert.Equal("vpnpremium", customer.Data.VpnUsername);
            Assert.Equal(CustomerType.Premium, customer.Data.GetCustomerType());
            Assert.True(customer.Data.HasControlTower());
        }

        [Fact]
        public async Task Servers_CopyScrambleWordAndFallBackToPlainNames()
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            // Upper-case "DE" must still select German: the country and Frankfurt come back
            // translated, while Los Angeles keeps its plain name.
            _standIn.Config.AppLanguage = "DE";

            var servers = await _backend.Servers();

            Assert.Equal(new[] { "defra1", "uslax2", "nlams1" }, servers.Select(s => s.Name));
            Assert.All(servers, s => Assert.Equal("b7Kq29xZ", s.ScrambleWord));
            Assert.Equal("Frankfurt am Main", servers[0].CityLocalized);
            Assert.Equal("Los Angeles", servers[1].CityLocalized);
            Assert.Equal("Vereinigte Staaten", servers[1].CountryLocalized);
            // Doubles are compared to 6 decimal places, so tiny parsing differences do not fail
            // the check.
            Assert.Equal(34.05, servers[1].Latitude, 6);
            Assert.Equal(61, servers[1].Capacity);
            Assert.True(servers[2].IsFreemium);
        }

        [Fact]
        public async Task IpGeo_LocatesTheCaller()
        {
            await _standIn.LogIn(Premium, PremiumPassword);

            var geo = await _backend.IpGeo();

            // The request comes from loopback, and the Ip field must show that address.
            Assert.Equal("127.0.0.1", geo.Ip);
            Assert.Equal(52.52, geo.Latitude, 6);
            Assert.Equal(13.405, geo.Longitude, 6);
        }

        [Fact]
        public async Task Node_StartThenWireguardLoginAndLogout()
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            var server = (await _backend.Servers()).First();

            var start = await _backend.ConnectionSuccessful(server.IpAddress);
            var login = await _backend.WireguardLogin(server.IpAddress);
            var logout = await _backend.WireguardLogout(server.IpAddress, login.WGIPAddress, login.WGPublicKey);
            // Logging out the same address and key a second time must fail, which shows the first
            // logout took effect.
            var secondLogout = await _backend.WireguardLogout(server.IpAddress, login.WGIPAddress, login.WGPublicKey);

            Assert.Equal("OK", start.Status);
            Assert.Equal("OK", login.Status);
            Assert.StartsWith("10.8.0.", login.WGIPAddress);
            Assert.Equal(51820, login.ServerListeningPort);
            // 44 characters is the Base64 length of a 32-byte key.
            Assert.Equal(44, login.WGPrivateKey.Length);
            Assert.Equal("OK", logout.Status);
            Assert.Equal("ERROR", secondLogout.Status);
        }

        [Fact]
        public async Task ControlTower_GroupsReadCheckedAndUpdated()
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            // Clears the three groups first, because the account persists across tests and
            // StaleToken_LogsInAgainOnceAndRetries may have left phishing checked.
            await _backend.UpdateCustomerGroups(false, "malware", "phishing", "ads");

            var groups = await _backend.GetThreatCategories();
            var added = await _backend.UpdateCustomerGroups(true, "ads", "malware");
            var afterAdd = await _backend.GetCheckedThreatCategories();
            var removed = await _backend.UpdateCustomerGroups(false, "ads");
            var afterRemove = await _backend.GetCheckedThreatCategories();

            // Keys must keep the backend's order, and the translated name follows AppLanguage
            // "en".
            Assert.Equal(new[] { "malware", "phishing", "ads" }, groups.Keys);
            Assert.Equal("Ads", groups["ads"].ThreatNameTranslated);
            Assert.True(added && removed);
            Assert.Equal(new[] { "malware", "ads" }, afterAdd);
            Assert.Equal(new[] { "malware" }, afterRemove);
            // Only malware is checked now, and the block statistics must list just that group.
            Assert.Equal(new[] { "malware" }, (await _backend.GetBlockStatistics()).Select(s => s.Name));
            Assert.Equal("198.18.0.1", (await _backend.GetDnsServers()).First().Address);
            Assert.True(await _backend.UpdateCustomerExternalAddress("device-1", "203.0.113.5"));
        }

        /// <summary>
        /// Both cases expect false: an unknown group name, and a free account whose change the
        /// server refuses.
        /// </summary>
        [Theory]
        [InlineData(Premium, PremiumPassword, "no-such-group")]
        [InlineData("free@example.test", "Free-Pass1", "ads")]
        public async Task UpdateCustomerGroups_RefusedByServer_ReturnsFalse(string login, string password, string group)
        {
            await _standIn.LogIn(login, password);

            Assert.False(await _backend.UpdateCustomerGroups(true, group));
        }

        [Theory]
        [InlineData("customer data")]
        [InlineData("checked groups")]
        public async Task StaleToken_LogsInAgainOnceAndRetries(string call)
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            // Phishing is checked first so that the retried checked-groups call has something to
            // find.
            await _backend.UpdateCustomerGroups(true, "phishing");
            // A token the server rejects; the call is expected to sign in again with the login and
            // password saved in Config.
            _standIn.Config.AccessToken = "stale";
            var mark = _standIn.Mark;

            var ok = call == "customer data"
                ? (await _backend.GetCustomerData()).Data?.VpnUsername == "vpnpremium"
                : (await _backend.GetCheckedThreatCategories()).Contains("phishing");

            Assert.True(ok);
            Assert.NotEqual("stale", _standIn.Config.AccessToken);
            // Exactly one successful login after the mark, so the re-login happens once.
            Assert.Equal(1, _standIn.Requests(mark).Count(r => r == "POST /v1/login 200"));
        }

        [Fact]
        public async Task StaleToken_WhenLoginFails_ReturnsTheReasonWithoutRetry()
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            _standIn.Config.AccessToken = "stale";
            // A wrong saved password makes the automatic re-login fail.
            _standIn.Config.Password = "changed";
            var mark = _standIn.Mark;

            var customer = await _backend.GetCustomerData();

            Assert.Equal("Bearer token invalid", customer.Reason);
            // The data call's refusal is in its body (status 200), then come the probe and the
            // failed login, and no second data call follows; the reason returned is the data
            // call's own.
            Assert.Equal(new[] { "POST /v1/get_customer_data/ 200", "POST / 403", "POST /v1/login 401" }, _standIn.Requests(mark));
        }

        [Fact]
        public async Task UpdateCustomerGroups_NoResponse_ReturnsFalse()
        {
            // A loopback port nobody listens on, so the request gets no response at all. (A refused
            // probe is not tested: the chain would go on to look up the product's hosts.)
            BackendEndpoint.Current.SetClientApiServers(new[] { new Endpoint("127.0.0.1:1") }, ConnectMode.Ip);

            // With only an unanswered endpoint set, the call must return false rather than throw.
            Assert.False(await _backend.UpdateCustomerGroups(true, "ads"));
        }

        [Fact]
        public async Task StartupPrefetch_ServesCachedResultsUntilFinished()
        {
            await _standIn.LogIn(Premium, PremiumPassword);
            // Built over the same Config, so it uses the token LogIn stored.
            IBackendSynchronousRequestsService prefetch = new BackendSynchronousRequestsService(new BaseWebService(_standIn.Config), _standIn.Config, new CommandLine());

            // Each prefetch task blocks a pool thread until its request ends; with few cores the pool
            // would grow too slowly for the requests' 3 s timeout.
            System.Threading.ThreadPool.GetMinThreads(out var workers, out var completionPorts);
            // Raises only the worker minimum, to at least 8, and keeps the completion-port minimum
            // as it was.
            System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 8), completionPorts);
            prefetch.StartupStart();
            // The first calls may fetch from the backend; the mark is taken after them so only the
            // repeated calls are counted.
            var (servers, customer, geo) = (await prefetch.Servers(), await prefetch.GetCustomerData(), await prefetch.IpGeo());
            var mark = _standIn.Mark;
            var cached = (await prefetch.Servers(), await prefetch.GetCustomerData(), await prefetch.IpGeo());
            var cachedRequests = _standIn.Requests(mark);
            prefetch.StartupFinished();
            var fresh = await prefetch.Servers();

            Assert.Equal((servers, customer, geo), cached);
            Assert.Equal("vpnpremium", customer.Data.VpnUsername);
            Assert.Equal("127.0.0.1", geo.Ip);
            // The repeated calls logged no request, so they were answered from cached results.
            Assert.Empty(cachedRequests);
            // After StartupFinished a different list object with the same count comes back, so the
            // cache no longer answers.
            Assert.NotSame(servers, fresh);
            Assert.Equal(servers.Count, fresh.Count);
        }
    }
}

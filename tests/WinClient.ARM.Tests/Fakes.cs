/*
 * Test doubles shared by the ARM tests: an in-memory settings object, a backend that answers only
 * the server request, a geo source with a fixed client location and a factory for VPN servers.
 * Tests build the real services on top of these. Any member a test isn't meant to reach throws
 * NotSupportedException, so an unexpected call fails the test at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinClient.API.Interfaces;
using WinClient.Common.Entities;
using WinClient.Common.Entities.ControlTower;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;
using WinClient.Services.Location;

namespace WinClient.ARM.Tests
{
    /// <summary>The settings in memory, so the tests leave the user's registry alone.</summary>
    internal sealed class MemoryConfig : IConfig
    {
        public string AccessToken { get; set; }
        public string Login { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseUnsecuredConnection { get; set; }
        public string PreviousUsedEndpoint { get; set; }
        public string PreviousUsedCheckEndpoint { get; set; }
        public string AppLanguage { get; set; }
        public bool ApplicationAutoStart { get; set; }
        public bool ApplicationAutoConnect { get; set; }
        public AutoConnectType AutoConnectType { get; set; }
        public bool AutoUpdate { get; set; }
        public bool SilentMode { get; set; }
        public bool CrashReports { get; set; }
        public BestLocationAlgorithm? BestLocationAlgorithm { get; set; }
        public bool BestLocationAutomaticallyLogic { get; set; }
        public string LastSelectedCity { get; set; }
        public string FavoriteCities { get; set; }
        public GuiWindowStyle GuiWindowStyle { get; set; }
        public VPNType VPNType { get; set; }
        public string OpenVPNPort { get; set; }
        public string OpenVPNProtocol { get; set; }
        public bool OpenVPNScramble { get; set; }
        public bool AllowDco { get; set; }
        public bool KillSwitch { get; set; }
        public bool KillSwitchAllowLocal { get; set; }
        public bool KillSwitchPerApps { get; set; }
        public bool IsSplitTunnelingEnabled { get; set; }
        public SplitTunnelingMode TunnelMode { get; set; }
        public string SplitTunnelingSettings { get; set; }
        public string KillSwitchSettings { get; set; }
        /// <summary>
        /// Both throw, so a test that reaches a code path clearing the login or exporting settings
        /// through this object fails immediately.
        /// </summary>
        public void ClearAuthorizationData() => throw new NotSupportedException();
        public string Export() => throw new NotSupportedException();
    }

    /// <summary>Hands out the same server objects on every call, as the startup cache does.</summary>
    internal sealed class ServersBackend : IBackendSynchronousRequestsService
    {
        /// <summary>
        /// Held by reference: Servers() hands back this same list on every call. A test that
        /// replaces an element sees the new object on the next call, and any change the service
        /// makes to the objects stays on them.
        /// </summary>
        private readonly List<VpnServer> _servers;

        /// <summary>
        /// Tests pass null where no server list is asked for; Servers() would then complete with a
        /// null list.
        /// </summary>
        public ServersBackend(List<VpnServer> servers) => _servers = servers;

        public event Func<bool> AskUseUnsecuredConnections;
        public Task<List<VpnServer>> Servers() => Task.FromResult(_servers);
        /// <summary>
        /// Startup notifications do nothing here.
        /// </summary>
        public void StartupStart() { }
        public void StartupFinished() { }
        public Task<AuthorizationAnswer> Login(string username, string password) => throw new NotSupportedException();
        public Task<CreateFreemium> CreateFreemium(string email) => throw new NotSupportedException();
        public Task<CustomerMessage> GetCustomerData() => throw new NotSupportedException();
        public Task<IpGeo> IpGeo() => throw new NotSupportedException();
        public Task<CheckExposed> CheckExposed() => throw new NotSupportedException();
        public Task<BaseModel> ConnectionSuccessful(string address) => throw new NotSupportedException();
        public Task<WireguardLogin> WireguardLogin(string address) => throw new NotSupportedException();
        public Task<WireguardResponse> WireguardLogout(string address, string clientAddress, string publicKey) => throw new NotSupportedException();
        public Task<IDictionary<string, ThreatCategory>> GetThreatCategories() => throw new NotSupportedException();
        public Task<CheckedThreatCategories> GetCheckedThreatCategories() => throw new NotSupportedException();
        public Task<BlockStatistic[]> GetBlockStatistics() => throw new NotSupportedException();
        public Task<bool> UpdateCustomerGroups(bool adds, params string[] groupIds) => throw new NotSupportedException();
        public Task<bool> UpdateCustomerExternalAddress(string deviceId, string address) => throw new NotSupportedException();
        public Task<DnsStatus> GetDnsSettings() => throw new NotSupportedException();
        public Task<PublicDnsServer[]> GetDnsServers() => throw new NotSupportedException();
    }

    /// <summary>
    /// The client location stays whatever the constructor got, null included, which the tests use
    /// for an unknown client location; Update changes nothing and completes at once.
    /// </summary>
    internal sealed class FixedGeoData : IGeoData
    {
        public FixedGeoData(IpGeo ipGeo) => ClientIpGeo = ipGeo;
        public IpGeo ClientIpGeo { get; }
        public Task Update() => Task.CompletedTask;
    }

    internal static class Servers
    {
        /// <summary>
        /// Builds a server from a few fields. The city and the code plus " country" are each passed
        /// twice, and the group becomes both the one-element group list and the prefix of the
        /// "group.name" string. Round-trip time and coordinates default to 0. For example,
        /// Create("p1", "Paris", "FR", "premium") passes "FR country" and "premium.p1", and the
        /// tests read "p1" back as Name.
        /// </summary>
        public static VpnServer Create(string name, string city, string countryCode, string group, long roundtripTime = 0,
            double latitude = 0, double longitude = 0) =>
            new VpnServer(city, countryCode + " country", countryCode, new List<string> { group }, roundtripTime, "10.0.0.1",
                latitude, longitude, name, group + "." + name, city, countryCode + " country", 0, null);
    }
}

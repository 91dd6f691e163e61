using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.ControlTower;
using WinClient.Common.Entities.Customer;

namespace WinClient.API.Interfaces
{
    public interface IBackendService
    {
        /// <summary>
        /// Request to deside whether it's acceptable to try unsecured connections.
        /// </summary>
        event Func<bool> AskUseUnsecuredConnections;

        /// <summary>
        /// Customer login
        /// </summary>
        /// <param name="username">
        /// E-mail
        /// </param>
        /// <param name="password">
        /// Customer's password. 
        /// </param>
        Task<AuthorizationAnswer> Login(string username, string password);

        /// <summary>
        /// Registration of temporary account
        /// </summary>
        /// <param name="email">
        /// E-mail
        /// </param>
        Task<CreateFreemium> CreateFreemium(string email);

        /// <summary>
        /// Gets the customer data.
        /// </summary>
        /// <returns>
        /// Customer's data.
        /// </returns>
        Task<CustomerMessage> GetCustomerData();

        /// <summary>
        /// Gets the servers.
        /// </summary>
        /// <returns>
        /// Vpn servers.
        /// </returns>
        Task<List<VpnServer>> Servers();

        /// <summary>
        /// IpGeoData
        /// </summary>
        Task<IpGeo> IpGeo();

        /// <summary>
        /// Checks the exposed.
        /// </summary>
        Task<CheckExposed> CheckExposed();

        /// <summary>
        /// Notifies the server that we have been connected to it.
        /// </summary>
        /// <param name="address"></param>
        Task<BaseModel> ConnectionSuccessful(string address);

        /// <summary>
        /// Wireguard login
        /// </summary>
        /// <param name="address">
        /// Server Ip address
        /// </param>
        Task<WireguardLogin> WireguardLogin(string address);

        /// <summary>
        /// Wireguard logout
        /// </summary>
        /// <param name="address">
        /// Server Ip address
        /// </param>
        /// <param name="clientAddress">
        /// Client Address
        /// </param>
        /// <param name="publicKey">
        /// Public authenticator key
        /// </param>
        Task<WireguardResponse> WireguardLogout(string address, string clientAddress, string publicKey);

        /// <summary>
        /// Send request for getting information about threat categories
        /// </summary>
        /// <returns>Serialized result or null if request failed</returns>
        Task<IDictionary<string, ThreatCategory>> GetThreatCategories();

        /// <summary>
        /// Send request for getting information about enabled threat categories in subscription
        /// </summary>
        /// <returns>Serialized result or null if request failed</returns>
        Task<CheckedThreatCategories> GetCheckedThreatCategories();

        /// <summary>
        /// Gets the block statistics.
        /// </summary>
        /// <returns>Serialized result or null if request failed</returns>
        Task<BlockStatistic[]> GetBlockStatistics();

        /// <summary>
        /// Updates the customer groups.
        /// </summary>
        /// <param name="adds">if set to <c>true</c> [adds]</param>
        /// <param name="groupIds">The group ids.</param>
        Task<bool> UpdateCustomerGroups(bool adds, params string[] groupIds);

        /// <summary>
        /// Updates the customer external address.
        /// </summary>
        /// <param name="deviceId">The device id.</param>
        /// <param name="address">The address.</param>
        Task<bool> UpdateCustomerExternalAddress(string deviceId, string address);

        /// <summary>
        /// Send request for getting dns settings of user or device
        /// </summary>
        /// <returns>Serialized result or null if request failed</returns>
        Task<DnsStatus> GetDnsSettings();

        /// <summary>
        /// Send request for getting public dns servers list
        /// </summary>
        /// <returns>Serialized result or null if request failed</returns>
        Task<PublicDnsServer[]> GetDnsServers();
    }

    public interface IBackendSynchronousRequestsService : IBackendService
    {
        void StartupStart();
        void StartupFinished();
    }
}

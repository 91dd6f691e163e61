/*
 * Filters a server list down to the servers the user's plan allows.
 */
using System.Collections.Generic;
using System.Linq;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;

namespace WinClient.Extensions
{
    public static class VpnServerExtensions
    {
        /// <summary>
        /// The servers of the user's own plan; null gives null.
        /// </summary>
        public static List<VpnServer> ServersUserCanConnect(this List<VpnServer> servers, CustomerType customerType)
        {
            // Freemium customers get IsFreemium servers, Overquota customers get IsOverquota
            // servers, and every other type gets IsPremium servers. Null entries are dropped, and
            // the result is a new list.
            return servers?.Where(server => server != null && customerType switch
            {
                CustomerType.Freemium => server.IsFreemium,
                CustomerType.Overquota => server.IsOverquota,
                _ => server.IsPremium
            }).ToList();
        }
    }
}

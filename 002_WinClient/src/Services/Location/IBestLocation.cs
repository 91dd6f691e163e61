/*
 * Calculate picks one VpnServer asynchronously from a collection, given the customer's plan type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;

namespace WinClient.Services.Location;

public interface IBestLocation
{
    Task<VpnServer> Calculate(ICollection<VpnServer> servers, CustomerType currentCustomerType);
}

/*
 * Loads the server list for a plan type asynchronously. It also chooses the server to select after
 * a load from the list, the best-location server and the current selection, with a flag for the
 * first load.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;

namespace WinClient.Services.ServersList
{
    public interface IServiceServersList
    {
        Task<List<VpnServer>> Get(CustomerType currentUserType);

        VpnServer SelectingServerAfterLoad(bool isInitialLoading, CustomerType currentUserType, List<VpnServer> servers,
                                           VpnServer bestLocationServer, VpnServer currentSelectedServer);
    }
}

/*
 * Changes split tunnelling for a connection event and returns a bool asynchronously.
 */
using System.Threading.Tasks;
using WinClient.Common.Enums;

namespace WinClient.Services.SplitTunneling
{
    public interface ISplitTunnelingService
    {
        Task<bool> ChangeState(ConnectionEvent connectionEvent);
    }
}

/*
 * Contract of the VPN tunnel service. CurrentStateViewModel subscribes to StateChanged, passes a
 * cancellation token to Connect and then reads CurrentState to judge success, logging ErrorReason
 * when the tunnel did not come up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.VPN;
using WinClient.VPN;

namespace WinClient.Services.VPN
{
    public interface IServiceVPN
    {
        event EventHandler<EventArgs>? StateChanged;
        string DownloadMessage { get; }
        VPNState CurrentState { get; }
        ErrorReason ErrorReason { get; set; }
        IVPNInfo CurrentVPNInfo { get; }
        string? CurrentVpnServerCity { get; set; }
        Task Connect(VpnServer vpnServer, CancellationToken reconnectToken);
        Task<bool> IsConnected();
        Task<bool> Disconnect();
        Task ForceDisconnect();
        Task RemoveAdapters();
        ConnectionInfo GetConnectionInfo();
    }
}

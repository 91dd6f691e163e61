/*
 * Declares what every VPN connection type offers: async connect, disconnect and status checks,
 * device creation and removal, current state, and error reporting.
 */
using System.Threading.Tasks;
using WinClient.Common.Entities;
using WinClient.Common.Entities.VPN;

namespace WinClient.VPN
{
    public interface IVPN
    {
        bool CheckExist();
        Task<bool> CheckIsConnected();
        Task<ConnectResult> Connect();
        Task<bool> Disconnect();
        VPNState CurrentState { get; }
        IVPNInfo GetInfo();
        bool CreateDevice();
        bool DeleteDevice();
        bool IsError { get; }
        ErrorReason ErrorReason { get; set; }
    }

    /// <summary>
    /// Error and the two in-progress states can be reported alongside Disconnected and Connected.
    /// </summary>
    public enum VPNState
    {
        Disconnected,
        Connected,
        Error,
        Connecting,
        Disconnecting
    }
}

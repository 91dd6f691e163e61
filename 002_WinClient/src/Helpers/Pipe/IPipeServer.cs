/*
 * State reported over the reply pipe. TokenSource is cancelled as each reply arrives.
 */
using System.Threading;
using WinClient.Common.Entities;
using WinClient.VPN;

namespace WinClient.Helpers.Pipe {
    public interface IPipeServer {
        CancellationTokenSource TokenSource { get; set; }
        VPNState CurrentState { get; set; }
        ErrorReason ErrorReason { get; }
    }
}

/*
 * Sends one IPC message, taking a token source that can cancel it.
 */
using System.Threading;
using System.Threading.Tasks;
using WinClient.Common.InterProcess;

namespace WinClient.Helpers.Pipe {
    public interface IPipeClient {
        Task Send(IIPCMessage message, CancellationTokenSource tokenSource);
    }
}

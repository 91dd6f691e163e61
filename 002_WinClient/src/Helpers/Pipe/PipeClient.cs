using System.Threading;
using System.Threading.Tasks;
using NLog;
using NamedPipeWrapper;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;

namespace WinClient.Helpers.Pipe {
    public class PipeClient
        : IPipeClient {

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Sends one message and returns after a wait. The wait ends when the message's timeout
        /// elapses or when the token is cancelled.
        /// </summary>
        public async Task Send(IIPCMessage message, CancellationTokenSource tokenSource) {
            if (message is null) {
                _logger.Warn("PipeClient send error - message in not null");

                return;
            }

            if (string.IsNullOrEmpty(message.Command)) {
                _logger.Warn("PipeClient send error - message command in not empty");

                return;
            }

            // The client and service versions are compared before any pipe connection is made.
            CompareHelper.CompareClientAndServiceVersions("CalroNex.Service");

            // A new pipe client is made for every send, and the finally block disposes of it.
            var client = new NamedPipeClient<IIPCMessage>("TorneriaVPN", ".");

            try {
                client.Error += exception => {
                    _logger.Error(exception);
                };

                client.Start();
                // The wait is bounded to 1000 ms. The message is pushed after it whether or not a
                // connection was made.
                client.WaitForConnection(1000);

                client.PushMessage(message);

                // The empty ContinueWith runs even when the delay is cancelled. A cancelled token
                // therefore ends the wait early without throwing, and Stop still runs.
                await Task.Delay(IPCMessageHelper.GetMillisecondsTimeout(message), tokenSource.Token)
                    .ContinueWith((_) => {
                    })
                    .ConfigureAwait(false);

                client.Stop();
            } finally {
                client?.Dispose();
            }
        }
    }
}

/*
 * Holds the last VPN state and error reason reported over a named string pipe. Each incoming
 * message is parsed into these properties, and then the current TokenSource is cancelled so that a
 * waiting sender can read them. A message with the exit prefix instead starts closing the app and
 * leaves the state and the token alone.
 */
using System;
using System.Threading;
using NLog;
using NamedPipeWrapper;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.VPN;

namespace WinClient.Helpers.Pipe {
    /// <summary>
    /// Listens on the reply pipe the service (and a newer copy of the app) writes to. Each reply
    /// updates the state and ends the wait of the PipeClient.Send that asked for it.
    /// </summary>
    public class PipeServer
        : IPipeServer, IDisposable {

        private const string ExitClientPrefix = "EXITCLIENT_";
        private const string WireguardPrefix = "WG.";

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        private readonly NamedPipeServer<string> _server;

        public CancellationTokenSource TokenSource { get; set; }
        public VPNState CurrentState { get; set; }
        public ErrorReason ErrorReason { get; private set; }

        public PipeServer() {
            // The handlers are attached before Start, so the first message already reaches
            // OnMessage.
            _server = new NamedPipeServer<string>(Constants.PRODUCTNAME + ".WPF");
            _server.ClientMessage += (_, message) => OnMessage(message);
            _server.Error += exception => _logger.Error(exception);
            _server.Start();
        }

        internal void OnMessage(string message) {
            _logger.Trace("[PipeServer] Received: " + message);

            if (string.IsNullOrEmpty(message)) {
                return;
            }

            if (message.StartsWith(ExitClientPrefix, StringComparison.Ordinal)) {
                // The remainder after the prefix is passed on as the source that is logged.
                ExitClient.Run(message.Substring(ExitClientPrefix.Length));
                return;
            }

            switch (message) {
                case "CONNECTED":
                    CurrentState = VPNState.Connected;
                    break;
                case "ERROR":
                    CurrentState = VPNState.Error;
                    break;
                case "DISCONNECTED":
                    CurrentState = VPNState.Disconnected;
                    break;
                default:
                    if (message.StartsWith(WireguardPrefix, StringComparison.Ordinal)) {
                        // "WG.<connected>.<error reason>"
                        var parts = message.Split('.');
                        // bool.TryParse ignores case, so "WG.true" gives Connected. A missing or
                        // unreadable second part gives Error.
                        CurrentState = parts.Length > 1 && bool.TryParse(parts[1], out var connected) && connected
                            ? VPNState.Connected
                            : VPNState.Error;
                        // ErrorReason changes only on WG messages. "WG.true" has no third part, so
                        // it resets to None, while plain CONNECTED or ERROR keeps the previous
                        // reason.
                        ErrorReason = parts.Length > 2 && Enum.TryParse(parts[2], out ErrorReason reason)
                            ? reason
                            : ErrorReason.None;
                    }
                    break;
            }

            // This also runs for unknown messages, which leave the state unchanged, so any
            // non-empty reply ends the wait.
            TokenSource?.Cancel();
        }

        public void Dispose() {
            _server.Stop();
        }
    }
}

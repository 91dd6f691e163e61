/*
 * Process-level helpers: opening a URL, ending other instances of this program, and relaunching
 * it. Failures are logged and never rethrown. Other instances are ended in two stages: an exit
 * request over a named pipe, then a forced kill.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NLog;
using NamedPipeWrapper;
using WinClient.Common;

namespace WinClient.Helpers {
    public static class ProcessUtils {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public static void StartBrowser(string url) {
            if (string.IsNullOrEmpty(url)) {
                _logger.Warn("Unable to open empty URL");

                return;
            }

            try {
                // UseShellExecute hands the URL to the shell, which opens it with whatever handler
                // is associated with it.
                var startInfo = new ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = url
                };

                Process.Start(startInfo);
            } catch (Win32Exception ex) {
                // HACK: check if user does not have installed browsers
                const int ERROR_NO_ASSOCIATION = 1155;

                // Error 1155 means no program is registered for the URL, so it is logged as a
                // warning rather than an error.
                if (ex.NativeErrorCode == ERROR_NO_ASSOCIATION) {
                    _logger.Warn("User has not any internet browsers installed");
                } else {
                    _logger.Error(ex);
                }
            } catch (Exception ex) {
                _logger.Error(ex);
            }
        }

        public static void KillAnotherVpnApps() {
            try {
                var currentProcess = Process.GetCurrentProcess();
                var currentProcessId = currentProcess.Id;
                var currentSession = currentProcess.SessionId;

                // Only processes with the same name in the same session are matched, and the
                // current process is excluded. For example, two copies beside this one give two
                // iterations.
                Process.GetProcessesByName(currentProcess.ProcessName)
                    .Where(p => p.SessionId == currentSession && p.Id != currentProcessId)
                    .ToList()
                    .ForEach(p => {
                        try {
                            // The same exit message goes out once per matched process. After a
                            // one-second pause the process is killed regardless of whether it
                            // exited.
                            SendExitMessage(nameof(KillAnotherVpnApps));
                            Thread.Sleep(1000);
                            p.Kill();
                            // WaitForExit blocks with no timeout until the killed process is gone,
                            // so the next one is handled only after this.
                            p.WaitForExit();
                        } catch (Exception ex) {
                            _logger.Error(ex);
                        }
                    });
            } catch (Exception ex) {
                _logger.Error(ex);
            }
        }

        private static void SendExitMessage(string source) {
            try {
                using var client = new NamedPipeClient<string>("TorneriaVPN.WPF", ".");

                client.Start();
                client.WaitForConnection(1000);
                // The message text is "EXITCLIENT_" followed by the caller's name.
                client.PushMessage($"EXITCLIENT_{source}");
                // The client stays connected for 200 ms after the push and before Stop.
                Thread.Sleep(200);

                client.Stop();
            } catch (Exception ex) {
                _logger.Warn(ex);
            }
        }

        /// <summary>
        /// Launches a new copy of the running executable with the "/restart" argument. The current
        /// process is not ended here.
        /// </summary>
        public static void Restart() {
            try {
                var path = ExecutablePath();
                var arguments = "/restart";

                var startInfo = new ProcessStartInfo {
                    FileName = path,
                    Arguments = arguments,
                };

                Process.Start(startInfo);
            } catch (Exception ex) {
                _logger.Error(ex);
            }
        }

        private static string ExecutablePath() {
            return Process.GetCurrentProcess().MainModule.FileName;
        }
    }
}

/*
 * Ends every running process that has a given name, for the OpenVPN and WireGuard service
 * binaries, and passes over any process that cannot be ended.
 */
using System.Diagnostics;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// Ends leftover VPN processes.
    /// </summary>
    public static class ProcessVpnUtils
    {
        public static void KillOpenVpnProcess()
        {
            Kill("TorneriaOpenVPN");
        }

        public static void KillWireguardProcess()
        {
            Kill("WinClient.Wireguard.Service");
        }

        private static void Kill(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Each Process that GetProcessesByName returns holds a handle, and it is disposed
                // here whether Kill succeeds or throws.
                using (process)
                {
                    try
                    {
                        process.Kill();
                        // Waits up to five seconds for the process to exit. A timeout is not
                        // treated as an error, and the loop goes on to the next process.
                        process.WaitForExit(5000);
                    }
                    catch (System.Exception)
                    {
                        // It has ended meanwhile or cannot be ended; nothing more to do.
                    }
                }
            }
        }
    }
}

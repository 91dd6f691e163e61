using System.Diagnostics;
using System.Threading;

namespace WinClient.Common.Helpers
{
    public static class AppUpdate
    {
        /// <summary>
        /// False while Windows Installer runs another installation (it holds this mutex).
        /// </summary>
        public static bool IsMsiExecFree()
        {
            if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out var mutex))
            {
                mutex.Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Installs the update package quietly with msiexec.
        /// </summary>
        public static void Update(string msiPath)
        {
            using var process = Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{msiPath}\" /quiet /norestart")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
    }
}

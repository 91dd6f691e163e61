using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WinClient.Common.Exceptions;
using WinClient.Tiger;

namespace WinClient.Common.Helpers
{
    public static class CompareHelper
    {
        private static readonly Tigger _tigger = ApplicationDataManager.Instance.GetCurrentClassTigger();

        /// <summary>
        /// Before talking to the service: throws <see cref="ServiceNotStartedException"/> when it
        /// does not run, and logs when its executable has another version than the client.
        /// </summary>
        public static void CompareClientAndServiceVersions(string serviceName)
        {
            if (!SystemServiceHelper.IsRunning(serviceName))
                throw new ServiceNotStartedException($"Service {serviceName} is not running");

            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            var imagePath = key?.GetValue("ImagePath")?.ToString()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return;

            var serviceVersion = FileVersionInfo.GetVersionInfo(imagePath).FileVersion;
            if (serviceVersion != AboutApp.CurrentVersion)
                _tigger.Warn($"Service {serviceName} version {serviceVersion} differs from client version {AboutApp.CurrentVersion}");
        }
    }
}

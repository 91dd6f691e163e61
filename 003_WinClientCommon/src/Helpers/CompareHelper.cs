using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WinClient.Common.Exceptions;

namespace WinClient.Common.Helpers
{
    public static class CompareHelper
    {
        /// <summary>
        /// Before talking to the service: throws <see cref="ServiceNotStartedException"/> when the
        /// installed service executable has another version than the client, since the two would not
        /// understand each other's messages. Nothing happens when the service is not installed.
        /// </summary>
        public static void CompareClientAndServiceVersions(string serviceName)
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            var imagePath = key?.GetValue("ImagePath")?.ToString()?.Trim();
            if (string.IsNullOrEmpty(imagePath))
                return;

            // The image path may be quoted and followed by arguments.
            imagePath = imagePath.StartsWith("\"") ? imagePath.Split('"')[1] : imagePath;
            if (!File.Exists(imagePath))
                return;

            var serviceVersion = FileVersionInfo.GetVersionInfo(imagePath).FileVersion;
            if (serviceVersion != AboutApp.CurrentVersion)
                throw new ServiceNotStartedException($"Service {serviceName} version {serviceVersion} differs from client version {AboutApp.CurrentVersion}");
        }
    }
}

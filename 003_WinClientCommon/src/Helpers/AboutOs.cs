using System;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// Windows version checks; all false off Windows.
    /// </summary>
    public static class AboutOs
    {
        private static bool IsWindowsNT => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static Version Version => Environment.OSVersion.Version;

        public static bool IsWindows10 => IsWindowsNT && Version.Major >= 10;

        /// <summary>
        /// Windows 7 and 8 ask the user to confirm a driver install.
        /// </summary>
        public static bool IsNeedDriverInstallConfirm => IsWindowsNT && Version < new Version(10, 0);

        /// <summary>
        /// Windows 7 needs an update before WireGuard can run.
        /// </summary>
        public static bool IsWindows7WireguardUpdateRequired => IsWindowsNT && Version.Major == 6 && Version.Minor == 1;
    }
}

using System;

namespace WinClient.Common.Helpers
{
    public static class AboutComputer
    {
        public static string OSVersion => $"{Environment.OSVersion.VersionString} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}";

        /// <summary>
        /// Time since the system started.
        /// </summary>
        public static TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
    }
}

using System;
using System.Diagnostics;

namespace WinClient.Common.Helpers
{
    public static class AboutComputer
    {
        public static string OSVersion => $"{Environment.OSVersion.VersionString} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}";

        /// <summary>
        /// Time since the system started (the high-resolution counter starts at boot).
        /// </summary>
        public static TimeSpan Uptime => TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    }
}

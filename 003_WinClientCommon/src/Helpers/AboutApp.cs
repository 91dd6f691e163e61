using System;
using System.IO;
using System.Reflection;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// Facts about the running application: name, version and its folders.
    /// </summary>
    public static class AboutApp
    {
        public static string AppName => Constants.PRODUCTNAME;

        public static string CurrentVersion =>
            (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();

        public static string BuildInfo => $"{AppName} {CurrentVersion}{(Constants.TestBuild ? " DEBUG" : string.Empty)}";

        public static string UserAgent => $"{AppName}/{CurrentVersion} ({Environment.OSVersion.VersionString})";

        /// <summary>
        /// The folder of the running executable, ending with a separator.
        /// </summary>
        public static string ExeFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Data shared by the app and its services: {CommonApplicationData}\{company}\{product} on
        /// Windows. Elsewhere (Mono) the common data folder is /usr/share, which only root may
        /// write, so the user's local data folder (~/.local/share) takes its place.
        /// </summary>
        public static string CommonFolder => Path.Combine(
            Environment.GetFolderPath(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            Constants.COMPANYNAME, Constants.PRODUCTNAME);
    }
}

using System.IO;

namespace WinClient.Common.Helpers
{
    public static class HardDriveUtils
    {
        // Room for the VPN configuration and log files.
        private const long MinimumFreeSpace = 10 * 1024 * 1024;

        /// <summary>
        /// Whether the drive holding the common folder has room to write.
        /// </summary>
        public static bool HasVpnDriveFreeSpace()
        {
            return new DriveInfo(Path.GetPathRoot(AboutApp.CommonFolder)).AvailableFreeSpace > MinimumFreeSpace;
        }
    }
}

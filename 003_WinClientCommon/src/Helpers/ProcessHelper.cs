/*
 * Reads the executable path of a process from its id through kernel32. It opens a limited query
 * handle, reads the image name into a fixed buffer and closes the handle in every case. A failure
 * at any step yields an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WinClient.Common.Helpers
{
    public static class ProcessHelper
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// Full path of a process's executable, or an empty string when it cannot be read.
        /// </summary>
        public static string GetProcessFilePath(uint pid)
        {
            // Limited query access is all that QueryFullProcessImageName needs.
            var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (handle == IntPtr.Zero)
                return string.Empty;
            try
            {
                var buffer = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters and comes back as the length
                // written. A path longer than 1024 characters makes the call fail, which returns
                // an empty string.
                int size = buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString() : string.Empty;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}

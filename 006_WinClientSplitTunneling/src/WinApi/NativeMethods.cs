/*
 * Declares the kernel32 calls that turn WOW64 file-system redirection off and back on for the
 * calling thread; Revert takes the value that Disable stored.
 */
using System.Runtime.InteropServices;

namespace WinClient.SplitTunneling.WinApi
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);
    }

    public enum SupportedVersion
    {
        Windows10
    }
}

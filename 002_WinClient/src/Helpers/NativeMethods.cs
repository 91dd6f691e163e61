/*
 * Opens the Win32 clipboard with no owner window and closes it straight away. Any exception is
 * swallowed, and the Boolean results of both calls are ignored.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClient.Helpers {
    public static class NativeMethods {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool CloseClipboard();


        internal static void UnlockClipboard() {
            try {
                OpenClipboard(IntPtr.Zero);
                CloseClipboard();
            } catch {
            }
        }
    }
}

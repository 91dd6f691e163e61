using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WinClient.Services.TrayApp
{
    /// <summary>
    /// The notification area of the Windows taskbar.
    /// </summary>
    public static class SystemTrayHelper
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int SW_HIDE = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        /// <summary>
        /// The taskbar window.
        /// </summary>
        public static IntPtr GetHandle()
        {
            return FindWindow("Shell_TrayWnd", null);
        }

        /// <summary>
        /// Removes icons left by processes that ended without removing them: the shell drops such
        /// an icon when the mouse passes over it, so a move is sent over every icon.
        /// </summary>
        public static Task Refresh()
        {
            return Task.Run(() =>
            {
                var notifyWnd = FindWindowEx(GetHandle(), IntPtr.Zero, "TrayNotifyWnd", null);
                var pager = FindWindowEx(notifyWnd, IntPtr.Zero, "SysPager", null);
                MoveMouseOver(FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null));

                var overflow = FindWindow("NotifyIconOverflowWindow", null);
                MoveMouseOver(FindWindowEx(overflow, IntPtr.Zero, "ToolbarWindow32", null));
            });
        }

        /// <summary>
        /// Hides the pop-up of hidden tray icons, so it does not stay open over the app window.
        /// </summary>
        public static void CloseOverflow()
        {
            var overflow = FindWindow("NotifyIconOverflowWindow", null);
            if (overflow != IntPtr.Zero)
            {
                ShowWindow(overflow, SW_HIDE);
            }
        }

        private static void MoveMouseOver(IntPtr toolbar)
        {
            if (toolbar == IntPtr.Zero || !GetClientRect(toolbar, out var rect))
            {
                return;
            }

            for (var x = 0; x < rect.Right; x += 5)
            {
                for (var y = 0; y < rect.Bottom; y += 5)
                {
                    SendMessage(toolbar, WM_MOUSEMOVE, IntPtr.Zero, (IntPtr)((y << 16) + x));
                }
            }
        }
    }
}

/*
 * Asks the shell for the taskbar's data through SHAppBarMessage and maps the reported edge to a
 * TaskbarPosition. Every read of Position makes a fresh call, so it follows the taskbar if it
 * moves.
 */
using System;
using System.Runtime.InteropServices;
using WinClient.Common.Enums;

namespace WinClient.Services.TrayApp
{
    /// <summary>
    /// Which screen edge the Windows taskbar is docked to.
    /// </summary>
    public static class TaskbarHelper
    {
        /// <summary>
        /// The shell message that fills APPBARDATA with the taskbar's edge and rectangle.
        /// </summary>
        private const int ABM_GETTASKBARPOS = 5;

        /// <summary>
        /// Sequential layout keeps the field order the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Mirrors the Win32 APPBARDATA layout field by field; the native call writes uEdge and rc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int message, ref APPBARDATA data);

        public static TaskbarPosition Position
        {
            get
            {
                // cbSize must carry the structure's size before the call.
                var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
                // A zero return means the call failed, and the edge is then not read.
                if (SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == IntPtr.Zero)
                {
                    return TaskbarPosition.Unknown;
                }

                // ABE_LEFT, ABE_TOP, ABE_RIGHT, ABE_BOTTOM
                switch (data.uEdge)
                {
                    case 0:
                        return TaskbarPosition.Left;
                    case 1:
                        return TaskbarPosition.Top;
                    case 2:
                        return TaskbarPosition.Right;
                    case 3:
                        return TaskbarPosition.Bottom;
                    // Any edge value outside 0 to 3 gives Unknown.
                    default:
                        return TaskbarPosition.Unknown;
                }
            }
        }
    }
}

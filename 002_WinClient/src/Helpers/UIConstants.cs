/*
 * Default main window size in device-independent units: 380 wide by 600 tall.
 */
using System.Windows;

namespace WinClient.Helpers {
    public static class UIConstants {
        public static readonly Size MainWindowDefaultSize = new Size(380, 600);
    }
}

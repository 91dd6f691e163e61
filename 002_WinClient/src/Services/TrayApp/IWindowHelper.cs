/*
 * Contract for showing, redrawing and restoring app windows and for showing message boxes.
 */
using System;
using System.Windows;
using WinClient.Styles.Windows;

namespace WinClient.Services.TrayApp
{
    public interface IWindowHelper
    {
        /// <summary>
        /// TWindow must be an AppWindow with a parameterless constructor, so the helper can create
        /// the window itself.
        /// </summary>
        void Show<TWindow>(bool setToMain) where TWindow : AppWindow, new();
        void Redraw(AppWindow window);
        void ShowCurrentMainWindow();

        /// <summary>
        /// Only message and caption are required. The defaults are an OK button, an information
        /// image, no owner, no close callback and no startup location.
        /// </summary>
        MessageBoxResult Message(string message,
                                 string caption,
                                 MessageBoxButton buttons = MessageBoxButton.OK,
                                 MessageBoxImage image = MessageBoxImage.Information,
                                 Window owner = null,
                                 Action windowClosed = null,
                                 WindowStartupLocation? windowStartupLocation = null);

        /// <summary>
        /// Shows the window as a dialog unless isDialog is false.
        /// </summary>
        bool ShowWindow(AppWindow window, bool isDialog = true);
        void DisableMinimized();
    }
}

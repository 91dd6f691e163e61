/*
 * Shows, positions and hides the application's WPF windows and message boxes, doing the window
 * work through the UI-thread executer. Show reuses a window found by its Tag or creates one,
 * places it at the tray corner or the screen centre depending on the GUI style, shows it normally
 * or minimized, and hides the other tagged windows. Redraw applies the same placement to a window
 * that is already open. Message and ShowWindow block the caller on an event until the UI-thread
 * work ends. Show and DisableMinimized share a minimized-start flag that comes from the command
 * line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using NLog;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;
using WinClient.Styles.Windows;
using WinClient.ThreadExecuters;
using WinClient.View;
using WinClient.View.Message;
using Point = System.Drawing.Point;

namespace WinClient.Services.TrayApp
{
    /// <summary>
    /// Helper for show windows and messages.
    /// </summary>
    public class WindowHelper : IWindowHelper
    {
        private readonly IConfig _config;
        private readonly ICommandLine _commandLine;
        /// <summary>
        /// True while a minimized start requested on the command line is still pending. Show clears
        /// it once the current state window has appeared minimized or any window is shown normally,
        /// and DisableMinimized clears it directly.
        /// </summary>
        private bool _runMinimized;

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Constructs <see cref="WindowHelper"/> instance.
        /// </summary>
        /// <param name="config">Application configuration settings.</param>
        /// <param name="commandLine">Command line arguments.</param>
        public WindowHelper(IConfig config, ICommandLine commandLine)
        {
            _config = config;
            _commandLine = commandLine;
            _runMinimized = _commandLine.RunMinimized;
        }

        /// <summary>
        /// Shows selected window type.
        /// </summary>
        /// <remarks>
        /// If window already exists then will be shown.
        /// Window position will be set in according to <see cref="IConfig.GuiWindowStyle"/>.
        /// </remarks>
        /// <param name="setToMain">True to set window to <see cref="Application.MainWindow"/>. False - otherwise.</param>
        /// <typeparam name="TWindow">Window type.</typeparam>
        public void Show<TWindow>(bool setToMain)
            where TWindow : AppWindow, new()
        {
            try
            {
                Executers.ExecuteInUiThreadSync(() =>
                {
                    // Tray style pins the window to the corner next to the taskbar and stops
                    // dragging, while other styles centre it and allow dragging.
                    var isTray = _config.GuiWindowStyle == GuiWindowStyle.SysTray;
                    var newWindowName = typeof(TWindow).Name;
                    var windows = GetWindowsList();
                    // Windows are matched by Tag text equal to the type name, so a window with no
                    // Tag or a different Tag is never reused and a fresh instance is made instead.
                    var window = windows.Find(window => window?.Tag != null && window.Tag.ToString() == typeof(TWindow).Name) ?? new TWindow();
                    // Computed even in window style, because it is needed to spot a window that is
                    // still sitting at the tray corner.
                    var coordinate = GetTrayCoordinate(window.Width, window.Height);

                    if (isTray)
                    {
                        window.Left = coordinate.X;
                        window.Top = coordinate.Y;
                    }
                    else
                    {
                        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                        // A window left at the tray corner, within 0.1, is moved to the centre,
                        // and one placed elsewhere keeps its position. Example: a 300x400 window
                        // at 1620,640 on a 1920x1040 work area with the taskbar at the bottom is
                        // re-centred to 810,320.
                        if (Math.Abs(window.Left - coordinate.X) < 0.1 && Math.Abs(window.Top - coordinate.Y) < 0.1)
                        {
                            var center = GetCenterCoordinate(window.Width, window.Height);
                            window.Left = center.X;
                            window.Top = center.Y;
                        }
                    }

                    if (window is AppWindow appWindow)
                    {
                        appWindow.IsDragMovable = !isTray;
                    }

                    // While the minimized start is pending, the login window shows minimized and
                    // the flag stays set, so the current state window that follows also starts
                    // minimized.
                    if (_runMinimized && window.Name == "loginWindow")
                    {
                        // The minimized branches match on the window's Name rather than its Tag,
                        // and they skip Activate so focus is not taken.
                        window.WindowState = WindowState.Minimized;
                        window.ShowInTaskbar = true;
                        window.Show();
                    }
                    else if (_runMinimized && window.Name == "currentStateWindow")
                    {
                        window.WindowState = WindowState.Minimized;
                        window.ShowInTaskbar = true;
                        window.Show();
                        _runMinimized = false;
                    }
                    else
                    {
                        // Any other window, or any window once the flag is clear, ends the
                        // minimized start for good.
                        _runMinimized = false;
                        // Topmost is set only around Show and Activate to bring the window in
                        // front of other applications, then dropped so it does not stay above
                        // them.
                        window.Topmost = true;
                        window.WindowState = WindowState.Normal;
                        window.Show();
                        window.Activate();   //Activate
                        window.Topmost = false;
                    }

                    if (setToMain)
                    {
                        // MainWindow decides which window ShowCurrentMainWindow brings back later.
                        Application.Current.MainWindow = window;
                    }

                    // Uses the list taken before this window was shown. Every other tagged window
                    // is hidden except the command line help window, and untagged windows are left
                    // alone.
                    if (windows.Count > 0)
                    {
                        foreach (var w in windows.Where(window => window?.Tag != null && window.Tag.ToString() != newWindowName && window.Tag.ToString() != nameof(CommandLineHelpWindow)))
                        {
                            w.Hide();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Show reports nothing to its caller, and failures are only logged.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Applies the placement rules of Show again to a window that is already open.
        /// </summary>
        public void Redraw(AppWindow window)
        {
            try
            {
                // Runs Update directly when already on the window's own thread, otherwise marshals
                // it there with a blocking Invoke.
                if (window.Dispatcher.CheckAccess())
                {
                    Update();
                }
                else
                {
                    window.Dispatcher.Invoke(Update);
                }

                void Update()
                {
                    var isTray = _config.GuiWindowStyle == GuiWindowStyle.SysTray;
                    // Uses the rendered size, ActualWidth and ActualHeight, where Show uses the
                    // requested Width and Height.
                    var coordinate = GetTrayCoordinate(window.ActualWidth, window.ActualHeight);

                    if (isTray)
                    {
                        window.Left = coordinate.X;
                        window.Top = coordinate.Y;
                    }
                    else
                    {
                        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                        // Same rule as in Show: only a window sitting at the tray corner is
                        // re-centred.
                        if (Math.Abs(window.Left - coordinate.X) < 0.1 && Math.Abs(window.Top - coordinate.Y) < 0.1)
                        {
                            var center = GetCenterCoordinate(window.ActualWidth, window.ActualHeight);
                            window.Left = center.X;
                            window.Top = center.Y;
                        }
                    }

                    window.IsDragMovable = !isTray;
                    // The state is forced to Normal and layout is redone so the new position takes
                    // effect at once.
                    window.WindowState = WindowState.Normal;
                    window.InvalidateVisual();
                    window.InvalidateMeasure();
                    window.UpdateLayout();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Shows current state window if user was logged otherwise shows login window.
        /// </summary>
        public void ShowCurrentMainWindow()
        {
            Executers.ExecuteInUiThreadSync(() =>
                                            {
                                                try
                                                {
                                                    // Shows the same window type as the current main
                                                    // window again, and nothing is shown for a type not
                                                    // listed below.
                                                    var currentWindowsType = Application.Current?.MainWindow?.GetType();

                                                    if (currentWindowsType == null)
                                                    {
                                                        // With no application or no main window, the login
                                                        // window is shown and becomes the main window.
                                                        Show<LoginWindow>(true);
                                                    }

                                                    else if (currentWindowsType == typeof(CurrentStateWindow))
                                                    {
                                                        Show<CurrentStateWindow>(true);
                                                    }
                                                    else if (currentWindowsType == typeof(WelcomeWindow))
                                                    {
                                                        Show<WelcomeWindow>(true);
                                                    }
                                                    else if (currentWindowsType == typeof(CreateAccountWindow))
                                                    {
                                                        Show<CreateAccountWindow>(true);
                                                    }
                                                    else if (currentWindowsType == typeof(LoginWindow))
                                                    {
                                                        Show<LoginWindow>(true);
                                                    }
                                                    else if (currentWindowsType == typeof(ResetIkevWindow))
                                                    {
                                                        Show<ResetIkevWindow>(true);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger.Error(ex);
                                                }
                                            });
        }

        /// <summary>
        /// Shows a message box and returns the button the user chose, blocking the caller until the
        /// UI-thread work is done.
        /// </summary>
        public MessageBoxResult Message(string message,
                                        string title,
                                        MessageBoxButton buttons = MessageBoxButton.OK,
                                        MessageBoxImage image = MessageBoxImage.Information,
                                        Window owner = null,
                                        Action windowClosed = null,
                                        WindowStartupLocation? windowStartupLocation = null)
        {
            using (var messageEvent = new AutoResetEvent(false))
            {
                // Stays None if neither the dialog nor the fallback box produces a result.
                MessageBoxResult messageBoxResult = MessageBoxResult.None;

                Executers.ExecuteInUiThreadSync(() =>
                                                {
                                                    try
                                                    {
                                                        // Without an explicit owner, the active window is
                                                        // used; with no target at all, the box is centred on
                                                        // the screen.
                                                        var targetWindow = owner ?? GetActiveWindow();
                                                        var startupLocation = windowStartupLocation ??
                                                                              (targetWindow != null
                                                                                  ? WindowStartupLocation.CenterOwner
                                                                                  : WindowStartupLocation.CenterScreen);
                                                        var messageWindow = new MessageWindow(windowClosed)
                                                                            {
                                                                                WindowStartupLocation = startupLocation,
                                                                                Caption = title,
                                                                                Message = message,
                                                                                MessageBoxButtons = buttons,
                                                                                MessageImage = image
                                                                            };

                                                        // The owner is assigned only when the target belongs
                                                        // to the current thread, because WPF rejects an
                                                        // owner from another thread; otherwise the box still
                                                        // opens, but without an owner.
                                                        if (targetWindow?.Dispatcher.CheckAccess() == true)
                                                        {
                                                            messageWindow.Owner = targetWindow;
                                                        }

                                                        messageWindow.Topmost = true;
                                                        // ShowDialog blocks until the box closes, so
                                                        // MessageResult is read after the user has chosen.
                                                        messageWindow.ShowDialog();
                                                        messageWindow.Topmost = false;
                                                        messageBoxResult = messageWindow.MessageResult;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logger.Error(ex);
                                                        // On failure a standard system message box is shown
                                                        // instead; it offers only OK whatever buttons were
                                                        // requested, and its result is returned.
                                                        messageBoxResult = ShowSystemMessage(owner, message, title, image);
                                                    }
                                                    finally
                                                    {
                                                        messageEvent.Set();
                                                    }
                                                });

                // The caller waits here until the event is set in finally, whether the action
                // succeeded or not.
                messageEvent.WaitOne();
                return messageBoxResult;
            }
        }

        /// <summary>
        /// Shows the given window near the active window, as a dialog by default, and blocks until
        /// the UI-thread work ends.
        /// </summary>
        public bool ShowWindow(AppWindow window, bool isDialog = true)
        {
            using (var messageEvent = new AutoResetEvent(false))
            {
                // Only an exception turns the result false, so closing a dialog with any button
                // still returns true.
                bool res = true;

                Executers.ExecuteInUiThreadSync(() =>
                                                {
                                                    try
                                                    {
                                                        var activeWindow = GetActiveWindow();
                                                        window.WindowStartupLocation = activeWindow != null
                                                                                           ? WindowStartupLocation.CenterOwner
                                                                                           : WindowStartupLocation.CenterScreen;

                                                        if (activeWindow?.Dispatcher.CheckAccess() == true)
                                                        {
                                                            window.Owner = activeWindow;
                                                        }

                                                        window.Topmost = true;

                                                        // A dialog blocks until it is closed, while a plain
                                                        // window returns at once and is activated after
                                                        // Topmost is dropped.
                                                        if (isDialog)
                                                        {
                                                            window.ShowDialog();
                                                            window.Topmost = false;
                                                        }
                                                        else
                                                        {
                                                            window.Show();
                                                            window.Topmost = false;
                                                            window.Activate();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logger.Error(ex);
                                                        res = false;
                                                    }
                                                    finally
                                                    {
                                                        messageEvent.Set();
                                                    }
                                                });

                messageEvent.WaitOne();
                return res;
            }
        }

        /// <summary>
        /// The owner overload is used only when the owner's dispatcher is the current thread, so
        /// the box is unowned in every other case.
        /// </summary>
        private static MessageBoxResult ShowSystemMessage(Window owner,
                                                          string message,
                                                          string title,
                                                          MessageBoxImage image)
        {
            if (owner?.Dispatcher.CheckAccess() == true)
            {
                return MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
            }

            return MessageBox.Show(message, title, MessageBoxButton.OK, image);
        }

        /// <summary>
        /// Returns null when no window is active, which makes callers centre the window or box on
        /// the screen.
        /// </summary>
        private static Window GetActiveWindow() => Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);

        /// <summary>
        /// Copies the windows into a new list, and returns an empty list if that fails, in which
        /// case Show creates a new window and hides nothing.
        /// </summary>
        private List<Window> GetWindowsList()
        {
            var appWindows = new List<Window>();
            try
            {
                appWindows.AddRange(Application.Current.Windows.OfType<Window>());
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                appWindows = new List<Window>();
            }

            return appWindows;
        }

        /// <summary>
        /// Returns the top-left point that places a window of the given size in the corner of the
        /// work area next to the taskbar.
        /// </summary>
        private Point GetTrayCoordinate(double width, double height)
        {
            var x = 0;
            var y = 0;

            try
            {
                // The screen holding the tray decides the area: the primary screen uses WPF's work
                // area, and any other screen uses its own Forms working area.
                var screen = global::System.Windows.Forms.Screen.FromHandle(SystemTrayHelper.GetHandle());
                var workingArea = screen.Primary
                    ? new Rectangle((int)SystemParameters.WorkArea.X, (int)SystemParameters.WorkArea.Y, (int)SystemParameters.WorkArea.Width, (int)SystemParameters.WorkArea.Height)
                    : new Rectangle(screen.WorkingArea.X, screen.WorkingArea.Y, screen.WorkingArea.Width, screen.WorkingArea.Height);
                // Example: a 0,0,1920x1040 work area and a 300x400 window give 1620,640 for a
                // bottom, right or unknown taskbar, 1620,0 for a top taskbar and 0,640 for a left
                // one.
                switch (TaskbarHelper.Position)
                {
                    case TaskbarPosition.Unknown:
                    case TaskbarPosition.Right:
                    case TaskbarPosition.Bottom:
                        x = (workingArea.Left + workingArea.Width) - (int)width;
                        y = (workingArea.Top + workingArea.Height) - (int)height;
                        break;

                    case TaskbarPosition.Top:
                        x = (workingArea.Left + workingArea.Width) - (int)width;
                        y = workingArea.Top;
                        break;

                    case TaskbarPosition.Left:
                        x = workingArea.Left;
                        y = (workingArea.Top + workingArea.Height) - (int)height;
                        break;

                    default:
                        x = 0;
                        y = 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure before the switch leaves the point at 0,0.
                _logger.Error(ex);
            }

            return new Point(x, y);
        }

        private Point GetCenterCoordinate(double width, double height)
        {
            var x = 0;
            var y = 0;

            try
            {
                var workingArea = SystemParameters.WorkArea;
                // Sizes are truncated to whole numbers. Example: a 0,0,1920x1040 work area and a
                // 300x400 window give 810,320.
                x = (int)((workingArea.Width - (int)width) / 2 + workingArea.Left);
                y = (int)((workingArea.Height - (int)height) / 2 + workingArea.Top);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return new Point(x, y);
        }

        public void DisableMinimized()
        {
            // Ends a pending minimized start, so the next Show displays its window normally and
            // activates it.
            _runMinimized = false;
        }
    }
}

/*
 * Keeps a single tray icon for the app: it sets its image, tooltip and balloon tips, and animates
 * the icon while a connection is changing state. The constructor builds the icon and a timer.
 * SetIcon picks a fixed image, or starts the timer so that UpdateTrayIcon shows the next animation
 * frame on each tick. Clicks on the icon or a balloon close the tray overflow and ask the main
 * window to show itself by message. Dispose stops the timer, then hides and releases the icon on
 * the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.ARM.Properties;
using WinClient.Common;
using WinClient.Messages;
using WinClient.Resources;
using WinClient.Services.TrayApp;
using WinClient.ThreadExecuters;
using Executers = WinClient.ThreadExecuters.Executers;

namespace WinClient.Services.Notification;

public class NotifyIconService : ObservableObject, INotifyIconService, IDisposable
{
    /// <summary>
    /// Wraps the static NotifyIcon field, so every instance reads and writes the same icon.
    /// </summary>
    public NotifyIconWpf.TaskbarIcon TaskbarIcon
    {
        get => NotifyIcon;
        set
        {
            if (NotifyIcon != value)
            {
                NotifyIcon = value;
            }
        }
    }

    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// Static, so building a second service replaces the icon used by all instances.
    /// </summary>
    private static NotifyIconWpf.TaskbarIcon NotifyIcon;

    private readonly Icon _defaultIcon;

    private readonly Icon _connectedIcon;

    private readonly Icon _disconnectedIcon;

    private readonly System.Timers.Timer _trayIconAnimationTimer;

    /// <summary>
    /// Gives the next animation frame; null means no animation. It is read and written only under
    /// _animationSync.
    /// </summary>
    private Func<Icon> _getNextIcon;

    private readonly object _animationSync = new object();

    public NotifyIconService()
    {
        _defaultIcon = WinClient.ARM.Properties.Resources.trayDefault;
        _connectedIcon = WinClient.ARM.Properties.Resources.Connected;
        _disconnectedIcon = WinClient.ARM.Properties.Resources.Disconnected;
        NotifyIcon = new NotifyIconWpf.TaskbarIcon
        {
            Icon = _defaultIcon,
            Visibility = Visibility.Visible,
            MenuActivation = NotifyIconWpf.PopupActivationMode.DoubleClick,
            NoLeftClickDelay = true,
            LeftClickCommand = new RelayCommand(ShowWindow),
            DoubleClickCommand = new RelayCommand(ShowWindow)
        };
        // A click on a balloon tip does the same as clicking the icon itself.
        NotifyIcon.TrayBalloonTipClicked += NotifyIconOnTrayBalloonTipClicked;
        _trayIconAnimationTimer = new System.Timers.Timer
        {
            Interval = ConnectionIcons.FrameRateMilliseconds
        };
        _trayIconAnimationTimer.Elapsed += UpdateTrayIcon;
        SetToolTip("TorneriaVPN");
        // Refresh runs without being awaited; the continuation runs only if the task faults, and
        // it only logs the error.
        SystemTrayHelper.Refresh().ContinueWith(delegate (Task t)
        {
            _logger.Error(t.Exception);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public void TrayIconVisibility(bool visible)
    {
        TaskbarIcon.Visibility = (visible ? Visibility.Visible : Visibility.Collapsed);
    }

    public void SetIcon(TrayStatus status)
    {
        // Runs synchronously on the UI thread, so the new icon is in place when the call returns.
        Executers.ExecuteInUiThreadSync(delegate
        {
            SetToolTip("TorneriaVPN");
            lock (_animationSync)
            {
                // The timer is stopped and the frame source cleared before the switch, so a tick
                // already waiting on the lock finds null and returns. Only ConnectChanging starts
                // the timer again.
                _trayIconAnimationTimer.Stop();
                _getNextIcon = null;
                switch (status)
                {
                    case TrayStatus.Connected:
                        TaskbarIcon.Icon = _connectedIcon;
                        break;
                    case TrayStatus.ConnectChanging:
                        _getNextIcon = ConnectionIcons.GetNextChangingIcon;
                        _trayIconAnimationTimer.Start();
                        break;
                    case TrayStatus.Disconnected:
                        TaskbarIcon.Icon = _disconnectedIcon;
                        break;
                    // Null also collapses the icon. Any other status brings back the visible icon,
                    // so TrayIconVisibility must be called to make it visible again.
                    case TrayStatus.Null:
                        TaskbarIcon.Icon = null;
                        TaskbarIcon.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        TaskbarIcon.Icon = _defaultIcon;
                        break;
                }
            }
        }, DispatcherPriority.Normal);
    }

    public void ShowBalloon(string message, NotifyIconWpf.BalloonIcon balloonIcon, string header = "")
    {
        try
        {
            // An empty or null header is replaced by the localized Notification text. Errors are
            // logged rather than thrown.
            NotifyIcon.ShowBalloonTip(string.IsNullOrEmpty(header) ? Localization.Notification : header, message, balloonIcon);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public void ShowBalloonWithIcon(string header, string message, Icon icon)
    {
        try
        {
            NotifyIcon.ShowBalloonTip(header, message, icon, true);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public void SetToolTip(string text)
    {
        try
        {
            // An empty or null text falls back to the default product name, so the tooltip is
            // never blank.
            Executers.ExecuteInUiThreadSync(delegate
            {
                if (NotifyIcon != null)
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        text = "TorneriaVPN";
                    }
                    NotifyIcon.ToolTipText = text;
                }
            }, DispatcherPriority.Normal);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Runs on a timer thread at the ConnectionIcons frame interval. The lock keeps it in step with
    /// SetIcon. A failing frame call is logged, and the timer goes on ticking.
    /// </summary>
    private void UpdateTrayIcon(object sender, object args)
    {
        lock (_animationSync)
        {
            if (_getNextIcon == null)
            {
                return;
            }
            try
            {
                TaskbarIcon.Icon = _getNextIcon();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }

    private void NotifyIconOnTrayBalloonTipClicked(object sender, RoutedEventArgs e)
    {
        ShowWindow();
    }

    private void ShowWindow()
    {
        try
        {
            // The tray overflow panel is closed before the main window is asked to show.
            SystemTrayHelper.CloseOverflow();
            WeakReferenceMessenger.Default.Send<ShowMainWindowMessage>();
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // With disposing false, nothing is released.
        if (!disposing)
        {
            return;
        }
        // The timer is disposed first, so no further ticks change the icon while it is being torn
        // down.
        _trayIconAnimationTimer.Dispose();
        Executers.ExecuteInUiThreadSync(delegate
        {
            if (NotifyIcon != null)
            {
                NotifyIcon.Visibility = Visibility.Collapsed;
                NotifyIcon.Icon = null;
                NotifyIcon.ToolTip = "";
            }
            // TaskbarIcon returns the same static icon, so this repeats the steps just above.
            if (TaskbarIcon != null)
            {
                TaskbarIcon.Visibility = Visibility.Collapsed;
                TaskbarIcon.Icon = null;
            }
            NotifyIcon?.Dispose();
            _defaultIcon?.Dispose();
        }, DispatcherPriority.Normal);
    }
}

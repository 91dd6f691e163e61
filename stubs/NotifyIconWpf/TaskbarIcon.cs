// Stand-in for the WPF NotifyIcon library (not served by NuGet under this API): a tray icon as a
// WPF element, built over the Windows Forms NotifyIcon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace NotifyIconWpf
{
    public enum PopupActivationMode
    {
        DoubleClick
    }

    public enum BalloonIcon
    {
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private const int BalloonTimeoutMilliseconds = 5000;

        private readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();

        public TaskbarIcon()
        {
            _notifyIcon.MouseClick += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left)
                {
                    // The left-click command runs at once, including on the first click of a
                    // double click. The NotifyIcon WPF library does that only with
                    // NoLeftClickDelay set; without it, the library waits out the double-click
                    // time and drops the click when a double click follows.
                    Execute(LeftClickCommand);
                }
            };
            _notifyIcon.MouseDoubleClick += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left)
                {
                    Execute(DoubleClickCommand);
                }
            };
            _notifyIcon.BalloonTipClicked += (_, _) => TrayBalloonTipClicked?.Invoke(this, new RoutedEventArgs());
            _notifyIcon.Visible = Visibility == Visibility.Visible;
        }

        public event RoutedEventHandler TrayBalloonTipClicked;

        public Icon Icon
        {
            get => _notifyIcon.Icon;
            set => _notifyIcon.Icon = value;
        }

        public string ToolTipText
        {
            get => _notifyIcon.Text;
            // The tray tooltip holds at most 63 characters.
            set => _notifyIcon.Text = value != null && value.Length > 63 ? value.Substring(0, 63) : value;
        }

        /// <summary>
        /// This stub only stores the value and opens no context menu, while the library shows the
        /// ContextMenu on the chosen activation.
        /// </summary>
        public PopupActivationMode MenuActivation { get; set; }

        public bool NoLeftClickDelay { get; set; }

        public ICommand LeftClickCommand { get; set; }

        public ICommand DoubleClickCommand { get; set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            _notifyIcon.ShowBalloonTip(BalloonTimeoutMilliseconds, title, message, ToToolTipIcon(symbol));
        }

        /// <summary>
        /// The Windows Forms balloon shows only the standard symbols, so a custom icon shows none.
        /// </summary>
        public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon = false)
        {
            _notifyIcon.ShowBalloonTip(BalloonTimeoutMilliseconds, title, message, Forms.ToolTipIcon.None);
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                _notifyIcon.Visible = Visibility == Visibility.Visible;
            }
        }

        private static void Execute(ICommand command)
        {
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private static Forms.ToolTipIcon ToToolTipIcon(BalloonIcon symbol)
        {
            switch (symbol)
            {
                case BalloonIcon.Info:
                    return Forms.ToolTipIcon.Info;
                case BalloonIcon.Warning:
                    return Forms.ToolTipIcon.Warning;
                case BalloonIcon.Error:
                    return Forms.ToolTipIcon.Error;
                default:
                    return Forms.ToolTipIcon.None;
            }
        }
    }
}

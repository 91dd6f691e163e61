/*
 * Shows a message-box style window whose caption, message, icon and button set are bindable
 * properties, with the window as its own DataContext. Each button handler assigns MessageResult,
 * and that setter closes the window and then calls the callback given to the constructor, so the
 * caller reads MessageResult from inside that callback. OnHide picks a default result from the
 * button set: OK for OK, Cancel for OKCancel or YesNoCancel, and No for YesNo. A GoToPage command
 * opens its parameter in a browser.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using WinClient.Helpers;
using WinClient.Styles.Windows;

namespace WinClient.View.Message
{
    /// <summary>
    ///     Description Window
    /// </summary>
    public partial class MessageWindow : AppWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Callback that CloseWindow runs after Close. It may be null, and then closing notifies no
        /// one.
        /// </summary>
        private readonly Action? _windowClosed;
        private MessageBoxImage _messageImage;

        public MessageWindow(Action? windowClosed)
        {
            // The command parameter is cast to string before it reaches ProcessUtils.StartBrowser,
            // so a parameter that is not a string throws on the cast.
            CommandBindings.Add(new CommandBinding(NavigationCommands.GoToPage,
                (sender, e) => { ProcessUtils.StartBrowser((string)e.Parameter); }));


            _windowClosed = windowClosed;
            InitializeComponent();

            // The XAML bindings resolve against the properties below, and each setter raises
            // PropertyChanged so the view refreshes.
            DataContext = this;
        }

        #region MultiLanguage members --------------------------

        public event PropertyChangedEventHandler? PropertyChanged;
        private string _caption;
        private string _message;
        private MessageBoxButton _messageBoxButtons;
        private MessageBoxResult _messageResult;

        public MessageBoxButton MessageBoxButtons
        {
            get => _messageBoxButtons;
            set
            {
                _messageBoxButtons = value;
                OnPropertyChanged();
            }
        }

        public MessageBoxResult MessageResult
        {
            get => _messageResult;
            // Each assignment closes the window and fires the callback. Only the click handlers
            // and OnHide set it, so any new assignment also ends the dialog.
            private set
            {
                _messageResult = value;
                CloseWindow();
            }
        }

        public string Caption
        {
            get => _caption;
            set
            {
                _caption = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged();
            }
        }

        public MessageBoxImage MessageImage
        {
            get => _messageImage;
            set
            {
                _messageImage = value;
                OnPropertyChanged();
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public override void OnHide()
        {
            // A button value outside these cases sets no result, so the window stays open and the
            // callback is not called.
            switch (MessageBoxButtons)
            {
                case MessageBoxButton.OK:
                    MessageResult = MessageBoxResult.OK;
                    break;
                case MessageBoxButton.OKCancel:
                case MessageBoxButton.YesNoCancel:
                    MessageResult = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    MessageResult = MessageBoxResult.No;
                    break;
            }
        }

        private void CloseWindow()
        {
            // Close runs first and the callback second, so the callback sees MessageResult already
            // set and the window closed.
            Close();
            _windowClosed?.Invoke();
        }

        private void OkayClick(object sender, RoutedEventArgs e)
        {
            MessageResult = MessageBoxResult.OK;
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            MessageResult = MessageBoxResult.Yes;
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            MessageResult = MessageBoxResult.No;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            MessageResult = MessageBoxResult.Cancel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Brings the window to the foreground once it has loaded.
            Activate();
        }
    }
}

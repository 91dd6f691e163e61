using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.Messaging;
using WinClient.Helpers;
using WinClient.Messages;

namespace WinClient.View
{
    /// <summary>
    /// ExitWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExitWindow
    {
        public ExitWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the main window again before closing, so cancelling never leaves the client
        /// without a visible window.
        /// </summary>
        private void Button_Cancel(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
            this.Close();
        }

        private void Button_Exit(object sender, RoutedEventArgs e)
        {
            // Passes this window's name as the caller of the client shutdown.
            ExitClient.Run(nameof(ExitWindow));
        }
        
        /// <summary>
        /// Sends the main-window message only when the dialog ends up hidden, so hiding it
        /// restores the main window just as Cancel does.
        /// </summary>
        public override void OnHide()
        {
            base.OnHide();
            if (Visibility == Visibility.Hidden)
            {
                WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
            }
        }
    }
}

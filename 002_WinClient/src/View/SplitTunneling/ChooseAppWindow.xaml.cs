/*
 * Keeps at most one modal app chooser open. Show closes any previous instance and builds a new one
 * around the given model. It owns and centres on the first open SettingsWindow, if there is one.
 * That owner is disabled while ShowDialog blocks and enabled again in the finally block. The
 * Synchronized attribute serialises concurrent calls to the static method.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using WinClient.Models;
using WinClient.Styles.Windows;

namespace WinClient.View.SplitTunneling
{
    /// <summary>
    ///     Interaction logic for ChooseAppWindow.xaml
    /// </summary>
    public partial class ChooseAppWindow : AppWindow
    {
        private static ChooseAppWindow? _chooseAppWindow;

        private ChooseAppWindow()
        {
            InitializeComponent();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Show(ChooseAppModel dataContext)
        {
            // Closing the earlier instance first keeps the static field pointing at a single live
            // window.
            _chooseAppWindow?.Close();

            _chooseAppWindow = new ChooseAppWindow
            {
                DataContext       = dataContext,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner             = Application.Current?.Windows?.OfType<SettingsWindow>()?.FirstOrDefault()
            };
            
            try
            {
                if(_chooseAppWindow.Owner != null)
                    _chooseAppWindow.Owner.IsEnabled = false;
                
                _chooseAppWindow.ShowDialog();
                _chooseAppWindow.Activate();

            }
            finally
            {
                // This runs even if ShowDialog throws, so the owner window is never left disabled.
                if(_chooseAppWindow.Owner != null)
                _chooseAppWindow.Owner.IsEnabled = true;
            }
        }
    }
}

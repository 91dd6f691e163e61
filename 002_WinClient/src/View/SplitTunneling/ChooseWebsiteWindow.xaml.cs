/*
 * Keeps at most one modal website-picker dialog open at a time, with a ChooseWebsiteModel as its
 * data context. Show closes any earlier instance and stores the new one in the static field. It
 * then disables the settings-window owner while ShowDialog blocks, and turns the owner back on in
 * finally. When the window stops being visible, its model is told the window closed.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using WinClient.Models;
using WinClient.Styles.Windows;
namespace WinClient.View.SplitTunneling
{
  public partial class ChooseWebsiteWindow : AppWindow
  {
    private static ChooseWebsiteWindow _chooseWebsiteWindow;

    private ChooseWebsiteWindow()
    {
      this.InitializeComponent();
      this.IsVisibleChanged += this.WindowVisibilityChanged;
    }

    private void WindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
      if (this.Visibility == Visibility.Visible)
        return;
      (ChooseWebsiteWindow._chooseWebsiteWindow?.DataContext as ChooseWebsiteModel)?.WindowClosed();
    }

    private void WebsiteTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
      (DataContext as ChooseWebsiteModel)?.UserInputLostFocusCommand.Execute(null);
    }

    /// <summary>
    /// Synchronized locks on the type, so Show calls from several threads run one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Show(ChooseWebsiteModel dataContext)
    {
      // The old window is closed before the field is reassigned, so its hide handler still reaches
      // its own model through the static field.
      if (ChooseWebsiteWindow._chooseWebsiteWindow != null)
        ChooseWebsiteWindow._chooseWebsiteWindow.Close();
      ChooseWebsiteWindow chooseWebsiteWindow = new ChooseWebsiteWindow();
      chooseWebsiteWindow.DataContext = dataContext;
      chooseWebsiteWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      // The owner is null when no SettingsWindow is open, and the enable toggles below are then
      // skipped.
      chooseWebsiteWindow.Owner = Application.Current?.Windows?.OfType<SettingsWindow>()?.FirstOrDefault();
      ChooseWebsiteWindow._chooseWebsiteWindow = chooseWebsiteWindow;
      try
      {
        Window owner = ChooseWebsiteWindow._chooseWebsiteWindow.Owner;
        if (owner != null)
          owner.IsEnabled = false;
        ChooseWebsiteWindow._chooseWebsiteWindow.ShowDialog();
        ChooseWebsiteWindow._chooseWebsiteWindow.Activate();
      }
      finally
      {
        Window owner = ChooseWebsiteWindow._chooseWebsiteWindow.Owner;
        if (owner != null)
          owner.IsEnabled = true;
      }
    }
  }
}

/*
 * A page whose XAML binds to the shared current-state view model, which is assigned before
 * InitializeComponent so the bindings resolve against it.
 */
using System.Windows.Controls;
using WinClient.ViewModel;
namespace WinClient.View.Pages
{
  public partial class NotificationCenterPage : Page
  {
    public NotificationCenterPage()
    {
      this.DataContext = ViewModelLocator.CurrentStateViewModel;
      this.InitializeComponent();
    }
  }
}

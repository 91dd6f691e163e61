/*
 * A page whose XAML binds to the shared settings view model, which is assigned before
 * InitializeComponent loads the markup.
 */
using System.Windows.Controls;
using WinClient.ViewModel;
namespace WinClient.View.Pages
{
  public partial class ApplicationDataPage : Page
  {
    public ApplicationDataPage()
    {
      this.DataContext = ViewModelLocator.SettingsViewModel;
      this.InitializeComponent();
    }
  }
}

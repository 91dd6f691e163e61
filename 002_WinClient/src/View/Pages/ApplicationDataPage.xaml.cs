using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using WinClient.ViewModel;
namespace WinClient.View.Pages
{
  public partial class ApplicationDataPage : global::System.Windows.Controls.Page
  {
    /// <summary>
    /// The DataContext is set before InitializeComponent, so bindings in the XAML resolve against
    /// the settings view model from the start.
    /// </summary>
    public ApplicationDataPage()
    {
      this.DataContext = ViewModelLocator.SettingsViewModel;
      this.InitializeComponent();
    }
  }
}

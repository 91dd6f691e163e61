using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using WinClient.ViewModel;
namespace WinClient.View.Pages
{
  public partial class NotificationCenterPage : global::System.Windows.Controls.Page
  {
    /// <summary>
    /// The DataContext is assigned before the XAML loads, so bindings attach to the current-state
    /// view model right away.
    /// </summary>
    public NotificationCenterPage()
    {
      this.DataContext = ViewModelLocator.CurrentStateViewModel;
      this.InitializeComponent();
    }
  }
}

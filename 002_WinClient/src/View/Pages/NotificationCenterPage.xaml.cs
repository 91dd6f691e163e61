using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using WinClient.ViewModel;
namespace WinClient.View.Pages
{
  public class NotificationCenterPage : global::System.Windows.Controls.Page, global::System.Windows.Markup.IComponentConnector
  {
    private bool _contentLoaded;

    /// <summary>
    /// The DataContext is assigned before the XAML loads, so bindings attach to the current-state
    /// view model right away.
    /// </summary>
    public NotificationCenterPage()
    {
      this.DataContext = (object) ViewModelLocator.CurrentStateViewModel;
      this.InitializeComponent();
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.10.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      System.Uri resourceLocator = new System.Uri("/WinClient.ARM;component/view/pages/notificationcenterpage.xaml", System.UriKind.Relative);
      System.Windows.Application.LoadComponent((object) this, resourceLocator);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.10.0")]
    internal global::System.Delegate _CreateDelegate(global::System.Type delegateType, string handler)
    {
      return global::System.Delegate.CreateDelegate(delegateType, (object) this, handler);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.10.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) => this._contentLoaded = true;
  }
}

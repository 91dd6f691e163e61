/*
 * Window bound to ResetIkevViewModel whose hide request is ignored while LoadingPanel is visible.
 */
using System.Windows;
using WinClient.Styles.Windows;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class ResetIkevWindow : AppWindow
{
    public ResetIkevWindow()
    {
        DataContext = ViewModelLocator.ResetIkevViewModel;

        InitializeComponent();
    }

    public override void OnHide()
    {
        if (LoadingPanel.Visibility != Visibility.Visible)
        {
            base.OnHide();
        }
    }
}

/*
 * Window whose XAML binds to the create-account view model supplied by ViewModelLocator.
 */
using WinClient.Common;
using WinClient.Styles.Windows;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class CreateAccountWindow : AppWindow
{

    public CreateAccountWindow()
    {
        // Assigned before InitializeComponent, so XAML bindings find this context when first
        // created.
        DataContext = ViewModelLocator.CreateAccountViewModel;
        InitializeComponent();
    }
}

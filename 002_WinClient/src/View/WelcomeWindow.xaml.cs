/*
 * Welcome window whose DataContext, the shared WelcomeViewModel, is set before the XAML loads.
 */
using WinClient.Styles.Windows;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class WelcomeWindow : AppWindow
{
    public WelcomeWindow()
    {
        DataContext = ViewModelLocator.WelcomeViewModel;

        InitializeComponent();
    }
}

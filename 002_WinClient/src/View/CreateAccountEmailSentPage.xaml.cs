/*
 * Shows the email-sent step of account creation, bound to the shared create-account view model.
 */
using System.Windows.Controls;
using WinClient.ViewModel;

namespace WinClient.View;

public partial class CreateAccountEmailSentPage : Page
{
    public CreateAccountEmailSentPage()
    {
        DataContext = ViewModelLocator.CreateAccountViewModel;

        InitializeComponent();
    }
}

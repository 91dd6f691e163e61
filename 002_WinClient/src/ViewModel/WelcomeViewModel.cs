using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using WinClient.Messages;

namespace WinClient.ViewModel;

/// <summary>
/// First launch: the user either creates a free account or logs in to an existing one.
/// </summary>
public class WelcomeViewModel : ObservableObject
{
    public ICommand CreateAccountCommand => new RelayCommand(() => WeakReferenceMessenger.Default.Send(new CreateAccountMessage()));

    public ICommand LoginCommand => new RelayCommand(() => WeakReferenceMessenger.Default.Send(new LoginMessage()));
}

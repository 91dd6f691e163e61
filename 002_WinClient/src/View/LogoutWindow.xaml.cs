/*
 * Logout confirmation window: Logout broadcasts LogoutMessage, while Cancel and hiding both close
 * it and broadcast ShowMainWindowMessage unless the owner string is nameof(SettingsWindow).
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.Messages;
using WinClient.Styles.Windows;

namespace WinClient.View;

public partial class LogoutWindow : AppWindow
{
    private readonly string _owner;
    private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

    public LogoutWindow(string owner)
    {
        _owner = owner;

        InitializeComponent();
    }

    private void Button_Cancel(object sender, RoutedEventArgs e)
    {
        // When opened from the settings window, the main window is not re-shown here, because the
        // settings window sends that message itself when hidden or closed.
        if (string.IsNullOrEmpty(_owner) || _owner != nameof(SettingsWindow))
        {
            WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
        }

        Close();
    }

    private void Button_Logout(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Send(new LogoutMessage());

        Close();
    }

    public override void OnHide()
    {
        if (string.IsNullOrEmpty(_owner) || _owner != nameof(SettingsWindow))
        {
            WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
        }

        Close();
    }
}

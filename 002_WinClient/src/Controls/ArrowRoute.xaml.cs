/*
 * Shows or hides a route arrow according to split-tunneling state sent through
 * WeakReferenceMessenger. Setting IsLive to true registers for SplitTunnelingChanged messages, and
 * setting it to false unregisters. Each message is handed to Executers.ExecuteInUiThreadSync, and
 * SplitTunnelingChangedHandler then sets SplitTunnelingMode and Visibility from it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinClient.Common.Enums;
using WinClient.Messages;
using WinClient.ThreadExecuters;
using CommunityToolkit.Mvvm.Messaging;

namespace WinClient.Controls;

/// <summary>
/// Interaction logic for ArrowRoute.xaml
/// </summary>
public partial class ArrowRoute
{
    #region Dependency properties
    public static readonly DependencyProperty SplitTunnelingModeProperty = DependencyProperty.Register("SplitTunnelingMode", typeof(string), typeof(ArrowRoute), new PropertyMetadata(""));
    /// <summary>
    /// The change callback runs only when IsLive actually changes, so the default false never
    /// triggers Unsubscribe on its own.
    /// </summary>
    public static readonly DependencyProperty IsLiveProperty = DependencyProperty.Register("IsLive", typeof(bool), typeof(ArrowRoute), new PropertyMetadata(false, LivePropertyHasChanged));

    public string SplitTunnelingMode
    {
        get => (string)GetValue(SplitTunnelingModeProperty);
        set => SetValue(SplitTunnelingModeProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    private static void LivePropertyHasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not bool) return;

        bool newValue = (bool)e.NewValue;

        ArrowRoute arrowRoute = (ArrowRoute)d;

        if (newValue == true)
        {
            arrowRoute.Subscribe();
        }
        else
        {
            arrowRoute.Unsubscribe();
        }
    }
    #endregion

    #region Unsubscribe & Subscribe

    private void Unsubscribe()
    {
        WeakReferenceMessenger.Default.Unregister<SplitTunnelingChanged>(this);
    }

    private void Subscribe()
    {
        // Clearing any earlier registration first keeps repeated Subscribe calls from registering
        // this recipient twice for the same message type, which the messenger rejects with an
        // exception.
        Unsubscribe();

        WeakReferenceMessenger.Default.Register<SplitTunnelingChanged>(this, (_, m) =>
        {
            Executers.ExecuteInUiThreadSync(() => SplitTunnelingChangedHandler(m), System.Windows.Threading.DispatcherPriority.Normal);
        });
    }
    #endregion

    public void SplitTunnelingChangedHandler(SplitTunnelingChanged message)
    {
        SplitTunnelingMode = message.SplitTunnelingMode.ToString();
        // Starts hidden so that every path below that does not set Visible leaves the arrow
        // hidden, for example when disabled, or when enabled but disconnected.
        Visibility = Visibility.Hidden;

        if (message.IsEnabled)
        {
            // Reversed mode with no user applications is treated as an error and shown even while
            // disconnected, with SplitTunnelingMode overwritten to "Error" after the first
            // assignment.
            if (message.HasUserApplications == false && message.SplitTunnelingMode == WinClient.Common.Enums.SplitTunnelingMode.Reversed)
            {
                SplitTunnelingMode = "Error";
                Visibility = Visibility.Visible;
                return;
            }

            if (message.IsConnected)
            {
                Visibility = Visibility.Visible;
            }
        }
    }

    public ArrowRoute()
    {
        InitializeComponent();
    }
}

/*
 * Settings window bound to the shared settings view model. On construction it subscribes to
 * CloseSettingsWindowMessage and then announces itself with OpenSettingsWindowMessage. Hiding or
 * closing it collapses AppDataFrame and sends ShowMainWindowMessage to bring the main window back.
 * Switching tabs slides the newly selected tab item in vertically, with the direction chosen by
 * comparing the new index with the previous one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.Messages;
using WinClient.Styles.Windows;
using WinClient.ViewModel;
using Duration = System.Windows.Duration;

namespace WinClient.View;

public partial class SettingsWindow : AppWindow
{
    private readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// _currentTab is -1 until the first selection; _previousTab starts at 0, so selecting tab 0
    /// first plays no animation.
    /// </summary>
    private int _currentTab = -1, _previousTab;

    public SettingsWindow()
    {
        DataContext = ViewModelLocator.SettingsViewModel;

        InitializeComponent();

        // Registration comes first, so any close message sent from then on, including one reacting
        // to the open message below, closes this window.
        WeakReferenceMessenger.Default.Register<CloseSettingsWindowMessage>(this,
            (_, _) =>
            {
                Close();
            });

        WeakReferenceMessenger.Default.Send(new OpenSettingsWindowMessage());
    }

    public override void OnHide()
    {
        base.OnHide();

        AppDataFrame.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);

        // The main window is re-shown only if this window ended up hidden after base.OnHide.
        if (Visibility == Visibility.Hidden)
        {
            WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
        }
    }

    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A sender that is not a TabControl counts as tab 0; SelectedIndex is -1 when nothing is
        // selected, which skips the animation.
        _currentTab = (sender as TabControl)?.SelectedIndex ?? 0;

        if (_currentTab != -1)
        {
            if (_previousTab != _currentTab)
            {
                DoubleAnimation anim;

                // Moving to a higher index slides the tab up from 400 units below, and a lower
                // index slides it down from 400 above. Example: going from tab 1 to tab 3 animates
                // Y from 400 to 0 over 0.3 s.
                if (_previousTab <= _currentTab)
                {
                    anim = new DoubleAnimation
                    {
                        From = 400,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.3),
                    };
                }
                else
                {
                    anim = new DoubleAnimation
                    {
                        From = -400,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.3),
                    };
                }

                // Maps the selected index to its tab item; indexes outside 0 to 6 fall back to
                // TabItemVpn.
                var childToAnim = _currentTab switch
                {
                    0 => TabItemVpn,
                    1 => TabItemLocations,
                    2 => TabItemProtocols,
                    3 => TabItemKillSwitch,
                    4 => TabItemApplication,
                    5 => TabItemAccount,
                    6 => TabItemSupport,
                    _ => TabItemVpn,
                };

                var transform = new TranslateTransform();

                transform.BeginAnimation(TranslateTransform.YProperty, anim);

                childToAnim.RenderTransform = transform;

                // Updated only when the index changes, so reselecting the same tab plays nothing.
                _previousTab = _currentTab;
            }
        }
    }

    /// <summary>
    /// Closing also restores the main window, whether or not the window was hidden first.
    /// </summary>
    private void OnClosed(object sender, EventArgs e)
    {
        AppDataFrame.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);

        WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
    }

    private void OnListViewItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the tunnelling right-button press keeps it from reaching the list view item.
        e.Handled = true;
    }

    private void SmartRouteExpanded(object sender, RoutedEventArgs e)
    {
        var expander = (Expander)sender;
    }

    private void PreviewComboBoxKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Key repeats are ignored, so holding Space toggles the drop-down only once; the event
            // is not marked handled.
            if (e.IsRepeat == false)
            {
                if (e.Key == Key.Space)
                {
                    var cb = (ComboBox)sender;

                    if (cb != null)
                    {
                        cb.IsDropDownOpen = !cb.IsDropDownOpen;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }
}

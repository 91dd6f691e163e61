/*
 * A panel whose click behaviour depends on Clickable. When Clickable is true, it shows a
 * hand-cursor style and runs ClickAction on a left-button press. When it is false, the style is
 * cleared and presses are left unhandled for other elements.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace WinClient.Controls;

public partial class NotificationPanel : UserControl
{
    public static readonly DependencyProperty ClickableProperty = DependencyProperty.Register(nameof(Clickable), typeof(bool),
        typeof(NotificationPanel), new FrameworkPropertyMetadata(false, ClickableChanged) { BindsTwoWayByDefault = false });
    public static readonly DependencyProperty ClickActionProperty = DependencyProperty.Register(nameof(ClickAction), typeof(Action),
        typeof(NotificationPanel), new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = false });

    public NotificationPanel()
    {
        InitializeComponent();
    }

    private static void ClickableChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var control = (NotificationPanel)obj;
        var clickable = (bool)args.NewValue;

        // The style comes from the inner element's own resources under MouseHandCursorStyle.
        // Setting it to null when not clickable returns the element to its default style.
        control.NotificationPanelControl.Style = clickable ?
            (Style)control.NotificationPanelControl.Resources["MouseHandCursorStyle"]
            : null;
    }

    public Action ClickAction
    {
        get => (Action)GetValue(ClickActionProperty);
        set => SetValue(ClickActionProperty, value);
    }

    public bool Clickable
    {
        get => (bool)GetValue(ClickableProperty);
        set => SetValue(ClickableProperty, value);
    }

    private void PanelMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!Clickable)
            return;

        // Marking the press handled keeps it from bubbling to parent elements. A null ClickAction
        // makes the click do nothing, but the press is still consumed.
        e.Handled = true;
        ClickAction?.Invoke();
    }
}

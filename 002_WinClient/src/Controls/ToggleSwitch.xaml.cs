/*
 * An animated on/off switch whose state is the nullable Toggled property; the colour and border
 * properties are only stored for the XAML to bind to. Mouse presses and the Enter or Space keys
 * flip Toggled. The change callback then runs Changed, which slides Dot by removing one storyboard
 * from the control's resources and starting the other. Accessibility goes through a custom
 * automation peer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using WinClient.Controls.Narrator;


namespace WinClient.Controls;

public partial class ToggleSwitch : UserControl
{
    public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register(nameof(BackgroundColor), typeof(SolidColorBrush), typeof(ToggleSwitch), new PropertyMetadata(Brushes.Transparent));
    public static readonly DependencyProperty BorderColorProperty = DependencyProperty.Register(nameof(BorderColor), typeof(SolidColorBrush), typeof(ToggleSwitch), new PropertyMetadata(Brushes.White));
    public static readonly DependencyProperty BorderVisibleProperty = DependencyProperty.Register(nameof(BorderVisible), typeof(bool), typeof(ToggleSwitch), new PropertyMetadata(false));
    public static readonly DependencyProperty DotColorProperty = DependencyProperty.Register(nameof(DotColor), typeof(SolidColorBrush), typeof(ToggleSwitch), new PropertyMetadata(Brushes.White));
    public static readonly DependencyProperty TextColorProperty = DependencyProperty.Register(nameof(TextColor), typeof(SolidColorBrush), typeof(ToggleSwitch), new PropertyMetadata(Brushes.White));
    /// <summary>
    /// Toggled is a bool? with a default of false. Changed treats null as off, and the next press
    /// turns null into true.
    /// </summary>
    public static readonly DependencyProperty ToggledProperty = DependencyProperty.Register(nameof(Toggled), typeof(bool?), typeof(ToggleSwitch),
        new FrameworkPropertyMetadata(false, OnToggledChanged));

    public ToggleSwitch()
    {
        InitializeComponent();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new ToggleSwitchControlAutomationPeer(this);
    }

    private Storyboard ToRightSideStoryboard => FindResource("ToRightSideStoryboard") as Storyboard;

    private Storyboard ToLeftSideStoryboard => FindResource("ToLeftSideStoryboard") as Storyboard;

    public SolidColorBrush BackgroundColor
    {
        get => (SolidColorBrush)GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    public SolidColorBrush BorderColor
    {
        get => (SolidColorBrush)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public bool BorderVisible
    {
        get => (bool)GetValue(BorderVisibleProperty);
        set => SetValue(BorderVisibleProperty, value);
    }

    public SolidColorBrush DotColor
    {
        get => (SolidColorBrush)GetValue(DotColorProperty);
        set => SetValue(DotColorProperty, value);
    }

    public SolidColorBrush TextColor
    {
        get => (SolidColorBrush)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public bool? Toggled
    {
        get => (bool?)GetValue(ToggledProperty);
        set => SetValue(ToggledProperty, value);
    }

    private static void OnToggledChanged(DependencyObject src, DependencyPropertyChangedEventArgs e)
    {
        var control = src as ToggleSwitch;
        if (control != null)
        {
            var newValue = (bool?)e.NewValue;
            if (newValue != control.Toggled)
            {
                control.Toggled = newValue;
            }

            // Changed runs on every value change, including changes from bindings, so the dot
            // position follows Toggled whatever set it.
            control.Changed();
        }
    }

    /// <summary>
    /// Because it is public, callers can also run it to reapply the animation for the current
    /// state. Removing the opposite storyboard from Dot first stops its held end values from
    /// competing with the new animation.
    /// </summary>
    public void Changed()
    {
        if (Toggled == true)
        {
            ToLeftSideStoryboard?.Remove(Dot);
            Dot.BeginStoryboard(ToRightSideStoryboard);
        }
        else
        {
            ToRightSideStoryboard?.Remove(Dot);
            Dot.BeginStoryboard(ToLeftSideStoryboard);
        }
    }

    private void PreviewMouseLeftButtonDownButton(object sender, MouseButtonEventArgs e)
    {
        ToggleSwitchPressed();
    }

    private void PreviewKeyboardKeyDown(object sender, KeyEventArgs e)
    {
        // Key auto-repeat is ignored, so holding Enter or Space toggles only once per press.
        if (!e.IsRepeat)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                ToggleSwitchPressed();
            }
        }
    }

    private void ToggleSwitchPressed()
    {
        // Negating null gives null, which ?? turns into true. So null goes to true, true goes to
        // false, and false goes to true.
        Toggled = !Toggled ?? true;
    }
}

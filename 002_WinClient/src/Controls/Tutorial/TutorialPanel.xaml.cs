/*
 * Implements a tutorial overlay that hosts arbitrary content with Back and Next buttons, an
 * optional close button and a row of numbered step circles. The panel never changes StepNumber
 * itself. Each navigation click raises the bubbling StepChanged event with the requested step, and
 * the host must set StepNumber in response. Step circles are built once, on the first visibility
 * change with a positive CountSteps, and each circle is tagged with its 1-based number through
 * TutorialHelper. Closing only collapses the panel. While the panel is visible, keys are swallowed
 * unless AllowPressingKeys is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using NLog;
using WinClient.Common;
using WinClient.Resources;

namespace WinClient.Controls.Tutorial;

/// <summary>
///     Interaction logic for TutorialPanel.xaml
/// </summary>
[ContentProperty("VisualContent")]
public partial class TutorialPanel : UserControl
{
    /// <summary>
    /// Content shown inside the panel; the ContentProperty attribute makes XAML child content land
    /// here.
    /// </summary>
    public static readonly DependencyProperty VisualContentProperty =
            DependencyProperty.Register("VisualContent", typeof(object), typeof(TutorialPanel));

    public static readonly DependencyProperty ShowCloseButtonProperty =
            DependencyProperty.Register("ShowCloseButton", typeof(bool), typeof(TutorialPanel),
                                        new PropertyMetadata(false));

    /// <summary>
    /// Number of step circles. It is read only when the circles are generated, so later changes do
    /// not rebuild them.
    /// </summary>
    public static readonly DependencyProperty CountStepsProperty =
            DependencyProperty.Register("CountSteps", typeof(int), typeof(TutorialPanel), new PropertyMetadata(0));

    /// <summary>
    /// Current step number, 1-based to match the circles. Nothing in this class writes it, so the
    /// host updates it after StepChanged.
    /// </summary>
    public static readonly DependencyProperty StepNumberProperty =
            DependencyProperty.Register("StepNumber", typeof(int), typeof(TutorialPanel), new PropertyMetadata(0));

    public static readonly DependencyProperty AllowPressingKeysProperty =
            DependencyProperty.Register("AllowPressingKeys", typeof(bool), typeof(TutorialPanel),
                                        new PropertyMetadata(false));

    public static readonly DependencyProperty BackButtonTextProperty =
            DependencyProperty.Register("BackButtonText", typeof(string), typeof(TutorialPanel),
                                        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty NextButtonTextProperty =
            DependencyProperty.Register("NextButtonText", typeof(string), typeof(TutorialPanel),
                                        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowBackButtonProperty =
            DependencyProperty.Register("ShowBackButton", typeof(bool), typeof(TutorialPanel),
                                        new PropertyMetadata(true));

    public static readonly DependencyProperty ShowNextButtonProperty =
            DependencyProperty.Register("ShowNextButton", typeof(bool), typeof(TutorialPanel),
                                        new PropertyMetadata(true));

    public static readonly DependencyProperty ShowNextButtonArrowProperty =
            DependencyProperty.Register("ShowNextButtonArrow", typeof(bool), typeof(TutorialPanel),
                                        new PropertyMetadata(true));

    public static readonly DependencyProperty NavigationMarginProperty =
            DependencyProperty.Register("NavigationMargin", typeof(Thickness), typeof(TutorialPanel),
                                        new PropertyMetadata(new Thickness(20, 0, 20, 20)));

    public static readonly RoutedEvent CloseButtonClickEvent = EventManager.RegisterRoutedEvent(
        "CloseButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TutorialPanel));

    /// <summary>
    /// Registered with the generic EventHandler delegate so handlers receive
    /// TutorialStepChangedRoutedEventArgs carrying the requested step.
    /// </summary>
    public static readonly RoutedEvent StepChangedRoutedEvent = EventManager.RegisterRoutedEvent(
        "StepChanged", RoutingStrategy.Bubble, typeof(EventHandler<TutorialStepChangedRoutedEventArgs>),
        typeof(TutorialPanel));

    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public TutorialPanel()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;

        // Values set here act as defaults; values a host assigns later, for example in XAML,
        // replace them. CountSteps must be set before the panel first becomes visible to change
        // the circle count.
        BackButtonText = Localization.Back;
        NextButtonText = Localization.Next;
        CountSteps = 7;
    }

    public object VisualContent
    {
        get => GetValue(VisualContentProperty);
        set => SetValue(VisualContentProperty, value);
    }

    public int CountSteps
    {
        get => (int)GetValue(CountStepsProperty);
        set => SetValue(CountStepsProperty, value);
    }

    public int StepNumber
    {
        get => (int)GetValue(StepNumberProperty);
        set => SetValue(StepNumberProperty, value);
    }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public bool AllowPressingKeys
    {
        get => (bool)GetValue(AllowPressingKeysProperty);
        set => SetValue(AllowPressingKeysProperty, value);
    }

    public string BackButtonText
    {
        get => (string)GetValue(BackButtonTextProperty);
        set => SetValue(BackButtonTextProperty, value);
    }

    public string NextButtonText
    {
        get => (string)GetValue(NextButtonTextProperty);
        set => SetValue(NextButtonTextProperty, value);
    }

    public bool ShowBackButton
    {
        get => (bool)GetValue(ShowBackButtonProperty);
        set => SetValue(ShowBackButtonProperty, value);
    }

    public bool ShowNextButton
    {
        get => (bool)GetValue(ShowNextButtonProperty);
        set => SetValue(ShowNextButtonProperty, value);
    }

    public bool ShowNextButtonArrow
    {
        get => (bool)GetValue(ShowNextButtonArrowProperty);
        set => SetValue(ShowNextButtonArrowProperty, value);
    }

    public Thickness NavigationMargin
    {
        get => (Thickness)GetValue(NavigationMarginProperty);
        set => SetValue(NavigationMarginProperty, value);
    }

    public event RoutedEventHandler CloseButtonClick
    {
        add => AddHandler(CloseButtonClickEvent, value);
        remove => RemoveHandler(CloseButtonClickEvent, value);
    }

    private void RaiseClickEvent()
    {
        var args = new RoutedEventArgs(CloseButtonClickEvent);
        RaiseEvent(args);
    }

    private void OnCloseButtonClick()
    {
        RaiseClickEvent();
    }

    public event EventHandler<TutorialStepChangedRoutedEventArgs> StepChanged
    {
        add => AddHandler(StepChangedRoutedEvent, value);
        remove => RemoveHandler(StepChangedRoutedEvent, value);
    }

    private void RaiseStepChangedEvent(int step)
    {
        var args = new TutorialStepChangedRoutedEventArgs(StepChangedRoutedEvent)
        {
            Step = step
        };
        RaiseEvent(args);
    }

    /// <summary>
    /// Mouse close raises CloseButtonClick, marks the mouse event handled so it goes no further,
    /// then collapses the panel.
    /// </summary>
    private void OnCloseButtonClick(object sender, MouseButtonEventArgs args)
    {
        OnCloseButtonClick();
        args.Handled = true;
        Close();
    }

    private void OnCloseButtonKeyDown(object sender, KeyEventArgs e)
    {
        // Keyboard close with Return or Space ignores auto-repeat and only collapses the panel; it
        // does not raise CloseButtonClick.
        if (!e.IsRepeat && (e.Key == Key.Return || e.Key == Key.Space))
        {
            Close();
        }
    }

    public void Close()
    {
        // Collapsing raises IsVisibleChanged, which calls GenerateButtons again; that call returns
        // early because the circles already exist.
        SetValue(VisibilityProperty, Visibility.Collapsed);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the preview key event handled while the panel is visible keeps ordinary key
        // handlers from seeing it, unless AllowPressingKeys is true.
        if (!AllowPressingKeys && Visibility == Visibility.Visible)
        {
            e.Handled = true;
        }
    }

    private void OnCircleButtonClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject control)
        {
            return;
        }

        var circleNumber = TutorialHelper.GetCircleNumber(control);
        // Clicking the circle of the current step raises nothing.
        if (circleNumber == StepNumber)
        {
            return;
        }

        RaiseStepChangedEvent(circleNumber);
    }

    private void OnNextButtonClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject control)
        {
            return;
        }

        // There is no bounds check here: from the last step this requests CountSteps + 1, for
        // example 8 of 7, so the StepChanged handler must limit the range.
        var circleNumber = StepNumber + 1;
        RaiseStepChangedEvent(circleNumber);
    }

    private void OnBackButtonClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject control)
        {
            return;
        }

        // Likewise, from step 1 Back requests step 0.
        var circleNumber = StepNumber - 1;
        RaiseStepChangedEvent(circleNumber);
    }

    /// <summary>
    /// Runs on both showing and hiding; only the first call with a positive CountSteps builds
    /// anything.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        GenerateButtons();
    }

    private void GenerateButtons()
    {
        // An existing circle row is never rebuilt, so CountSteps changes after generation are
        // ignored, and zero or negative counts build nothing.
        if (CountSteps <= 0 || StepsPanel.Children.Count > 0)
        {
            return;
        }

        try
        {
            for (var i = 0; i < CountSteps; i++)
            {
                var btnStep = new Button
                {
                    Style = FindResource("CircleButtonStyle") as Style
                };
                btnStep.PreviewMouseLeftButtonDown += OnCircleButtonClick;
                // Names run from CircleButton1 to CircleButtonN, and the attached CircleNumber
                // holds the same 1-based number that OnCircleButtonClick reads back.
                btnStep.SetValue(NameProperty, $"CircleButton{i + 1}");
                btnStep.SetValue(TutorialHelper.CircleNumberProperty, i + 1);
                // Every circle except the last gets a 6-unit right margin, so with 7 steps there
                // are six gaps between seven circles.
                if (i != CountSteps - 1)
                {
                    btnStep.Margin = new Thickness(0, 0, 6, 0);
                }

                StepsPanel.Children.Add(btnStep);
            }
        }
        catch (Exception ex)
        {
            // A failure such as a missing CircleButtonStyle resource is logged, and the circles
            // built so far stay in place.
            ApplicationDataManager.WriteError(ex, _logger);
        }
    }
}

/// <summary>
/// Event data for StepChanged; Step is nullable, but the panel sets it on every event it raises.
/// </summary>
public class TutorialStepChangedRoutedEventArgs : RoutedEventArgs
{
    public TutorialStepChangedRoutedEventArgs(RoutedEvent routedEvent) : this(routedEvent, null)
    {
    }

    public TutorialStepChangedRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
    {
    }

    public int? Step { get; set; }
}

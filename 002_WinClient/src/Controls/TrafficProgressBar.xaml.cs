/*
 * A user control that draws a traffic bar, with its text, brushes, value, maximum and visibility
 * flags held as dependency properties so they can be bound or styled. When the control is enabled
 * or disabled, it changes the opacity of the warning image and text block. When WarningVisibility
 * changes, it recomputes the call-to-action button margin and the text alignment.
 */
using NLog;
using WinClient.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinClient.Controls
{
    /// <summary>
    /// Interaction logic for TrafficProgressBar.xaml
    /// </summary>
    public partial class TrafficProgressBar : UserControl
    {
        /// <summary>
        /// The logger is fetched from the shared ApplicationDataManager instance once per control,
        /// when the control is constructed.
        /// </summary>
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public TrafficProgressBar()
        {
            // This must run before the handler below can fire, because it assigns the warningImage
            // and textBlock elements that the handler changes.
            InitializeComponent();

            IsEnabledChanged += (sender, e) =>
            {
                try
                {
                    // The pattern checks confirm that the sender is this control type and that the
                    // new value is a boxed bool before either is used.
                    if (sender is TrafficProgressBar trafficProgressBar &&
                        e.NewValue is bool isEnabled)
                    {
                        // Because 0.2 is a double, the conditional is typed double. Enabled gives
                        // full opacity 1 and disabled gives 0.2, so both elements fade together
                        // while the rest of the bar keeps its own appearance.
                        var opacity = isEnabled ? 1 : 0.2;

                        trafficProgressBar.warningImage.Opacity = opacity;
                        trafficProgressBar.textBlock.Opacity = opacity;
                    }
                }
                catch { }
            };
        }

        #region Properties

        public ControlTemplate GetMoreDataControlTemplate
        {
            get => (ControlTemplate)GetValue(GetMoreDataControlTemplateProperty);
            set => SetValue(GetMoreDataControlTemplateProperty, value);
        }

        /// <summary>
        /// The ProgressColor wrapper property is declared further down. Its default is null, so no
        /// progress brush exists until one is supplied.
        /// </summary>
        public static readonly DependencyProperty ProgressColorProperty = DependencyProperty.Register("ProgressColor", typeof(SolidColorBrush), typeof(TrafficProgressBar), new PropertyMetadata(null));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TrafficProgressBar), new PropertyMetadata(null));

        public string TrafficText
        {
            get => (string)GetValue(TrafficTextProperty);
            set => SetValue(TrafficTextProperty, value);
        }

        public static readonly DependencyProperty TrafficTextProperty = DependencyProperty.Register("TrafficText", typeof(string), typeof(TrafficProgressBar), new PropertyMetadata(null));

        public SolidColorBrush TextColor
        {
            get => (SolidColorBrush)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        /// <summary>
        /// Text is black unless a caller sets another brush.
        /// </summary>
        public static readonly DependencyProperty TextColorProperty = DependencyProperty.Register("TextColor", typeof(SolidColorBrush), typeof(TrafficProgressBar), new PropertyMetadata(Brushes.Black));

        public long TrafficMaximum
        {
            get => (long)GetValue(TrafficMaximumProperty);
            set => SetValue(TrafficMaximumProperty, value);
        }

        /// <summary>
        /// The default is the long literal 0L because WPF rejects a default whose type differs from
        /// the registered type. A plain 0 would be boxed as int and the registration would throw.
        /// </summary>
        public static readonly DependencyProperty TrafficMaximumProperty = DependencyProperty.Register("TrafficMaximum", typeof(long), typeof(TrafficProgressBar), new PropertyMetadata(0L));

        public long TrafficValue
        {
            get => (long)GetValue(TrafficValueProperty);
            set => SetValue(TrafficValueProperty, value);
        }

        public static readonly DependencyProperty TrafficValueProperty = DependencyProperty.Register("TrafficValue", typeof(long), typeof(TrafficProgressBar), new PropertyMetadata(0L));

        public SolidColorBrush ProgressColor
        {
            get => (SolidColorBrush)GetValue(ProgressColorProperty);
            set => SetValue(ProgressColorProperty, value);
        }

        public SolidColorBrush BackgroundColor
        {
            get => (SolidColorBrush)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(SolidColorBrush), typeof(TrafficProgressBar), new PropertyMetadata(null));

        public Visibility TrafficIndicatorVisibility
        {
            get => (Visibility)GetValue(TrafficIndicatorVisibilityProperty);
            set => SetValue(TrafficIndicatorVisibilityProperty, value);
        }

        /// <summary>
        /// The traffic indicator is visible by default. It can be set to Collapsed or Hidden
        /// independently of the warning.
        /// </summary>
        public static readonly DependencyProperty TrafficIndicatorVisibilityProperty = DependencyProperty.Register("TrafficIndicatorVisibility", typeof(Visibility), typeof(TrafficProgressBar), new PropertyMetadata(Visibility.Visible));

        public Visibility WarningVisibility 
        { 
            get => (Visibility)GetValue(WarningVisibilityProperty);
            set => SetValue(WarningVisibilityProperty, value);
        }

        /// <summary>
        /// The layout follows the warning in a change callback, so bound values move it too.
        /// </summary>
        private static void WarningVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast holds because the callback is attached only through this type's property
            // metadata.
            var control = (TrafficProgressBar)d;
            var value = (Visibility)e.NewValue;
            // When the warning is Visible, the right margin is 10. When it is Collapsed or Hidden,
            // the right margin is 20.
            control.CtaButtonMargin = value == Visibility.Visible ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 20, 0);
            // The text is left-aligned while the warning shows, and centred when the warning is
            // Collapsed or Hidden.
            control.TextBlockHorizontalAlignment = value == Visibility.Visible ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        }

        /// <summary>
        /// WPF invokes the callback only when the effective value changes, not for the Collapsed
        /// default. Until the first change, the margin and alignment keep their own registered
        /// defaults.
        /// </summary>
        public static readonly DependencyProperty WarningVisibilityProperty = DependencyProperty.Register("WarningVisibility", typeof(Visibility), typeof(TrafficProgressBar), new PropertyMetadata(Visibility.Collapsed, WarningVisibilityChanged));

        public Thickness CtaButtonMargin
        {
            get => (Thickness)GetValue(CtaButtonMarginProperty);
            set => SetValue(CtaButtonMarginProperty, value);
        }

        /// <summary>
        /// The default right margin is 10. The warning callback replaces it once WarningVisibility
        /// changes.
        /// </summary>
        public static readonly DependencyProperty CtaButtonMarginProperty = DependencyProperty.Register("CtaButtonMargin", typeof(Thickness), typeof(TrafficProgressBar), new PropertyMetadata(new Thickness(0,0,10,0)));

        public HorizontalAlignment TextBlockHorizontalAlignment
        {
            get => (HorizontalAlignment)GetValue(TextBlockHorizontalAlignmentProperty);
            set => SetValue(TextBlockHorizontalAlignmentProperty, value);
        }

        /// <summary>
        /// Centre is the default alignment. It changes only through the warning callback or when
        /// set directly.
        /// </summary>
        public static readonly DependencyProperty TextBlockHorizontalAlignmentProperty = DependencyProperty.Register("TextBlockHorizontalAlignment", typeof(HorizontalAlignment), typeof(TrafficProgressBar), new PropertyMetadata(HorizontalAlignment.Center));

        /// <summary>
        /// The default is null, so no template is applied until a caller assigns one.
        /// </summary>
        public static readonly DependencyProperty GetMoreDataControlTemplateProperty = DependencyProperty.Register("GetMoreDataControlTemplate", typeof(ControlTemplate), typeof(TrafficProgressBar), new PropertyMetadata(null));
        #endregion
    }
}

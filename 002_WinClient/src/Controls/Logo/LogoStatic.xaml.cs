/*
 * Holds the fill brushes for the non-animated logo as two dependency properties, each defaulting
 * to white and ignoring null or same-instance assignments made through the setters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinClient.Controls.Logo
{
    public partial class LogoStatic
    {
        private static readonly SolidColorBrush DefaultColor = Brushes.White;

        /// <summary>
        /// Both properties share one default instance, so each logo shows white until a brush is
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty CircleFillProperty =
            DependencyProperty.Register(nameof(CircleFill), typeof(SolidColorBrush), typeof(LogoStatic), new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty CenterFillProperty =
            DependencyProperty.Register(nameof(CenterFill), typeof(SolidColorBrush), typeof(LogoStatic), new PropertyMetadata(DefaultColor));

        public SolidColorBrush CenterFill
        {
            get => (SolidColorBrush)GetValue(CenterFillProperty);
            set
            {
                // Null is rejected only in this CLR setter; a binding or XAML value goes straight
                // to SetValue and skips this check.
                if (value == null || CenterFill == value)
                {
                    return;
                }

                SetValue(CenterFillProperty, value);
            }
        }

        public SolidColorBrush CircleFill
        {
            get => (SolidColorBrush)GetValue(CircleFillProperty);
            set
            {
                if (value == null || CircleFill == value)
                {
                    return;
                }

                SetValue(CircleFillProperty, value);
            }
        }

        public LogoStatic()
        {
            InitializeComponent();
        }
    }
}

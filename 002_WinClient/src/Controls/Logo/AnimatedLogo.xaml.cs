/*
 * Exposes brush dependency properties for a two-part logo, a circle and a center, and fades their
 * colors when Animate changes. Each fade runs between a brush's own color and its matching
 * AnimationTo brush over three seconds. The Animate change callback picks the direction. Both
 * directions first swap frozen brushes for mutable copies, then clear running animations, then
 * start new ones on the two brushes together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinClient.Helpers;

namespace WinClient.Controls.Logo
{
    public partial class AnimatedLogo
    {
        /// <summary>
        /// Brushes.White and Brushes.Transparent are frozen shared instances, which is why
        /// CheckAnimationFrozen copies the color brushes before animating them.
        /// </summary>
        private static readonly SolidColorBrush DefaultColor = Brushes.White;
        private static readonly SolidColorBrush DefaultBackground = Brushes.Transparent;

        public static readonly DependencyProperty CircleColorProperty =
            DependencyProperty.Register(nameof(CircleColor), typeof(SolidColorBrush), typeof(AnimatedLogo),
                new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty CenterColorProperty =
            DependencyProperty.Register(nameof(CenterColor), typeof(SolidColorBrush), typeof(AnimatedLogo),
                new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty CircleBackgroundProperty =
            DependencyProperty.Register(nameof(CircleBackground), typeof(SolidColorBrush), typeof(AnimatedLogo),
                new PropertyMetadata(DefaultBackground));

        /// <summary>
        /// The change callback fires only when the value really changes, so with the default of
        /// false nothing animates until Animate is first set true.
        /// </summary>
        public static readonly DependencyProperty AnimateProperty =
            DependencyProperty.Register(nameof(Animate), typeof(bool), typeof(AnimatedLogo),
                new PropertyMetadata(false, AnimateChanged));

        public static readonly DependencyProperty CenterColorAnimationToProperty =
            DependencyProperty.Register(nameof(CenterColorAnimationTo), typeof(SolidColorBrush), typeof(AnimatedLogo),
                new PropertyMetadata(null));

        public static readonly DependencyProperty CircleColorAnimationToProperty =
            DependencyProperty.Register(nameof(CircleColorAnimationTo), typeof(SolidColorBrush), typeof(AnimatedLogo),
                new PropertyMetadata(null));

        /// <summary>
        /// This setter accepts null, unlike the brush setters below. The equality guard compares
        /// references and only applies to code calling the CLR setter, since XAML and bindings call
        /// SetValue directly.
        /// </summary>
        public SolidColorBrush CenterColorAnimationTo
        {
            get => (SolidColorBrush)GetValue(CenterColorAnimationToProperty);
            set
            {
                if (CenterColorAnimationTo == value)
                {
                    return;
                }

                SetValue(CenterColorAnimationToProperty, value);
            }
        }

        public SolidColorBrush CircleColorAnimationTo
        {
            get => (SolidColorBrush)GetValue(CircleColorAnimationToProperty);
            set
            {
                if (value == null || CircleColorAnimationTo == value)
                {
                    return;
                }

                SetValue(CircleColorAnimationToProperty, value);
            }
        }

        public bool Animate
        {
            get => (bool)GetValue(AnimateProperty);
            set
            {
                if (Animate == value)
                {
                    return;
                }

                SetValue(AnimateProperty, value);
            }
        }

        public SolidColorBrush CircleBackground
        {
            get => (SolidColorBrush)GetValue(CircleBackgroundProperty);
            set
            {
                if (value == null || CircleBackground == value)
                {
                    return;
                }

                SetValue(CircleBackgroundProperty, value);
            }
        }

        public SolidColorBrush CenterColor
        {
            get => (SolidColorBrush)GetValue(CenterColorProperty);
            set
            {
                if (value == null || CenterColor == value)
                {
                    return;
                }

                SetValue(CenterColorProperty, value);
            }
        }

        public SolidColorBrush CircleColor
        {
            get => (SolidColorBrush)GetValue(CircleColorProperty);
            set
            {
                if (value == null || CircleColor == value)
                {
                    return;
                }

                SetValue(CircleColorProperty, value);
            }
        }

        public AnimatedLogo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forward fade: a white circle with a red AnimationTo brush reaches red after 3 s and
        /// stays red because of HoldEnd.
        /// </summary>
        private void ConnectAnimation()
        {
            // This must run before StopAnimations, because BeginAnimation, even with null, throws
            // on a frozen brush. The copies made here are the instances the animations attach to.
            CheckAnimationFrozen();
            StopAnimations();
            var colorCircle = CreateAnimation(CircleColor, CircleColorAnimationTo);
            var colorCenter = CreateAnimation(CenterColor, CenterColorAnimationTo);
            CircleColor.BeginAnimation(SolidColorBrush.ColorProperty, colorCircle);
            CenterColor.BeginAnimation(SolidColorBrush.ColorProperty, colorCenter);
        }

        /// <summary>
        /// Reverse fade: it starts at the AnimationTo color and returns to the brush's own color,
        /// so the red example fades back to white over 3 s.
        /// </summary>
        private void DisconnectAnimation()
        {
            CheckAnimationFrozen();
            StopAnimations();
            var colorCircle = CreateAnimation(CircleColorAnimationTo, CircleColor);
            var colorCenter = CreateAnimation(CenterColorAnimationTo, CenterColor);
            CircleColor.BeginAnimation(SolidColorBrush.ColorProperty, colorCircle);
            CenterColor.BeginAnimation(SolidColorBrush.ColorProperty, colorCenter);
        }

        /// <summary>
        /// Passing null removes any running clock, so the next animation starts from its explicit
        /// From rather than from a half-finished color.
        /// </summary>
        private void StopAnimations()
        {
            CircleColor.BeginAnimation(SolidColorBrush.ColorProperty, null);
            CenterColor.BeginAnimation(SolidColorBrush.ColorProperty, null);
        }

        /// <summary>
        /// A new brush is a different reference, so the setter's equality check lets the
        /// replacement through. The copy carries only the Color.
        /// </summary>
        private void CheckAnimationFrozen()
        {
            if (CircleColor.IsFrozen)
            {
                CircleColor = new SolidColorBrush(CircleColor.Color);
            }

            if (CenterColor.IsFrozen)
            {
                CenterColor = new SolidColorBrush(CenterColor.Color);
            }
        }

        /// <summary>
        /// Both ends are explicit, so the result does not depend on what the brush currently shows.
        /// </summary>
        private static ColorAnimation CreateAnimation(SolidColorBrush from, SolidColorBrush to)
        {
            return new ColorAnimation
            {
                From = from.ToColor(),
                To = to.ToColor(),
                Duration = new Duration(TimeSpan.FromSeconds(3)),
                FillBehavior = FillBehavior.HoldEnd
            };
        }

        /// <summary>
        /// True starts the forward fade, and false, which can only follow a true, starts the
        /// reverse.
        /// </summary>
        private static void AnimateChanged(DependencyObject depObject, DependencyPropertyChangedEventArgs args)
        {
            var control = (AnimatedLogo)depObject;
            if ((bool)args.NewValue)
            {
                control.ConnectAnimation();
            }
            else
            {
                control.DisconnectAnimation();
            }
        }
    }
}

/*
 * Drives a logo made of coloured circles whose animations follow a connection state. Setting
 * CurrentState fires CurrentStateChanged, which maps the state to one of four state storyboards
 * and uses _prevState to avoid restarting an animation already under way. Connecting and
 * disconnecting states also start two rotation storyboards, while connected and disconnected
 * states attach a Completed handler that stops the rotation when their storyboard ends.
 * RemoveEvent clears stale handlers before each start. Every storyboard call is passed to
 * Executers.ExecuteInUiThreadSync at Loaded priority, and frozen brushes are replaced first so
 * that the storyboards can animate them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NLog;
using WinClient.Common;
using WinClient.DataModel;
using WinClient.Resources.Markup;
using WinClient.ThreadExecuters;

namespace WinClient.Controls.Logo
{
    public partial class SegmentedAnimatedLogo : UserControl
    {
        /// <summary>
        /// Shared by all instances; it only records errors caught in CheckAnimationFrozen.
        /// </summary>
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Brushes.White is a frozen shared brush, so a colour property still holding this default
        /// must be replaced by CheckAnimationFrozen before a storyboard can animate it.
        /// </summary>
        private static SolidColorBrush DefaultColor = Brushes.White;

        private static SolidColorBrush DefaultBackground = Brushes.Transparent;

        /// <summary>
        /// Every circle colour property defaults to the white brush; the CLR setters below drop
        /// null and identical values.
        /// </summary>
        public static readonly DependencyProperty CircleColorProperty =
          DependencyProperty.Register("CircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                      new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty BorderVisibleProperty =
          DependencyProperty.Register("BorderVisible", typeof(bool), typeof(SegmentedAnimatedLogo), new PropertyMetadata(false));

        public static readonly DependencyProperty SmallCircleColorProperty =
         DependencyProperty.Register("SmallCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                     new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty MiddleCircleColorProperty =
         DependencyProperty.Register("MiddleCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                      new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty BigCircleColorProperty =
      DependencyProperty.Register("BigCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                     new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty SegmentSmallCircleColorProperty =
       DependencyProperty.Register("SegmentSmallCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                   new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty SegmentMiddleCircleColorProperty =
         DependencyProperty.Register("SegmentMiddleCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                      new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty SegmentBigCircleColorProperty =
      DependencyProperty.Register("SegmentBigCircleColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                     new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty CenterColorProperty =
        DependencyProperty.Register("CenterColor", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                       new PropertyMetadata(DefaultColor));

        public static readonly DependencyProperty CircleBackgroundProperty =
        DependencyProperty.Register("CircleBackground", typeof(SolidColorBrush), typeof(SegmentedAnimatedLogo),
                                                        new PropertyMetadata(DefaultBackground));

        /// <summary>
        /// Nullable with a null default, so the first non-null state always differs from it and
        /// raises CurrentStateChanged; WPF calls the callback only when the stored value changes.
        /// </summary>
        public static readonly DependencyProperty CurrentStateProperty =
         DependencyProperty.Register("CurrentState", typeof(CurrentStateAnimation?), typeof(SegmentedAnimatedLogo),
               new PropertyMetadata(null, CurrentStateChanged));

        /// <summary>
        /// Last state the callback acted on, compared in CurrentStateChanged so that repeated or
        /// equivalent states do not restart the same animation.
        /// </summary>
        CurrentStateAnimation? _prevState;

        /// <summary>
        /// Each storyboard getter looks up its resource on every access. FindResource throws when
        /// no resource has the key, and 'as' gives null when the resource is not a Storyboard.
        /// </summary>
        private Storyboard ConnectingStateStoryboard
        {
            get { return FindResource("ConnectingStateStoryboard") as Storyboard; }
        }
        private Storyboard ConnectedStateStoryboard
        {
            get { return FindResource("ConnectedStateStoryboard") as Storyboard; }
        }
        private Storyboard DisconnectedStateStoryboard
        {
            get { return FindResource("DisconnectedStateStoryboard") as Storyboard; }
        }
        private Storyboard DisconnectingStateStoryboard
        {
            get { return FindResource("DisconnectingStateStoryboard") as Storyboard; }
        }
        private Storyboard RotateLeftStoryboard
        {
            get
            {
                return FindResource("RotateLeftStoryboard") as Storyboard;
            }
        }
        private Storyboard RotateRightStoryboard
        {
            get
            {
                return FindResource("RotateRightStoryboard") as Storyboard;
            }
        }

        /// <summary>
        /// Bindings and XAML call SetValue directly, so this equality check only filters writes
        /// made through the CLR property.
        /// </summary>
        public CurrentStateAnimation? CurrentState
        {
            get { return (CurrentStateAnimation?)GetValue(CurrentStateProperty); }
            set
            {
                if (CurrentState == value)
                    return;
                SetValue(CurrentStateProperty, value);
            }
        }
        /// <summary>
        /// After the XAML loads, runs one start-then-stop of the rotation storyboards, so the logo
        /// begins with both rotate canvases not turning.
        /// </summary>
        public SegmentedAnimatedLogo()
        {
            InitializeComponent();
            Executers.ExecuteInUiThreadSync(() =>
            {
                StartRotate();
                StopRotate();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public SolidColorBrush CircleBackground
        {
            get { return (SolidColorBrush)GetValue(CircleBackgroundProperty); }
            set
            {
                // Null is dropped and the previous brush is kept. The == test compares brush
                // references, so a new brush of the same colour is still stored. The other brush
                // setters follow the same rule.
                if (value is null || CircleBackground == value)
                    return;
                SetValue(CircleBackgroundProperty, value);
            }
        }
        public SolidColorBrush CenterColor
        {
            get { return (SolidColorBrush)GetValue(CenterColorProperty); }
            set
            {
                if (value is null || CenterColor == value)
                    return;
                SetValue(CenterColorProperty, value);
            }
        }

        public SolidColorBrush CircleColor
        {
            get { return (SolidColorBrush)GetValue(CircleColorProperty); }
            set
            {
                if (value is null || CircleColor == value)
                    return;
                SetValue(CircleColorProperty, value);
            }
        }
        public bool BorderVisible
        {
            get { return (bool)GetValue(BorderVisibleProperty); }
            set
            {
                if (BorderVisible == value)
                    return;
                SetValue(BorderVisibleProperty, value);
            }
        }
        public SolidColorBrush SmallCircleColor
        {
            get { return (SolidColorBrush)GetValue(SmallCircleColorProperty); }
            set
            {
                if (value is null || SmallCircleColor == value)
                    return;
                SetValue(SmallCircleColorProperty, value);
            }
        }
        public SolidColorBrush MiddleCircleColor
        {
            get { return (SolidColorBrush)GetValue(MiddleCircleColorProperty); }
            set
            {
                if (value is null || MiddleCircleColor == value)
                    return;
                SetValue(MiddleCircleColorProperty, value);
            }
        }

        public SolidColorBrush BigCircleColor
        {
            get { return (SolidColorBrush)GetValue(BigCircleColorProperty); }
            set
            {
                if (value is null || BigCircleColor == value)
                    return;
                SetValue(BigCircleColorProperty, value);
            }
        }

        public SolidColorBrush SegmentSmallCircleColor
        {
            get { return (SolidColorBrush)GetValue(SegmentSmallCircleColorProperty); }
            set
            {
                if (value is null || SegmentSmallCircleColor == value)
                    return;
                SetValue(SegmentSmallCircleColorProperty, value);
            }
        }
        public SolidColorBrush SegmentMiddleCircleColor
        {
            get { return (SolidColorBrush)GetValue(SegmentMiddleCircleColorProperty); }
            set
            {
                if (value is null || SegmentMiddleCircleColor == value)
                    return;
                SetValue(SegmentMiddleCircleColorProperty, value);
            }
        }

        public SolidColorBrush SegmentBigCircleColor
        {
            get { return (SolidColorBrush)GetValue(SegmentBigCircleColorProperty); }
            set
            {
                if (value is null || SegmentBigCircleColor == value)
                    return;
                SetValue(SegmentBigCircleColorProperty, value);
            }
        }

        /// <summary>
        /// Clears stale Completed handlers before attaching one, so the handler runs once when this
        /// storyboard ends and stops the rotation started by a connecting or disconnecting state.
        /// Begin with isControllable true lets a later Stop on CircleCanvas act on it.
        /// </summary>
        public void DisconnectedAnimation()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                CheckAnimationFrozen();
                RemoveEvent();
                DisconnectedStateStoryboard.Completed += DisconnectedStateStoryboard_Completed;
                DisconnectedStateStoryboard.Begin(CircleCanvas, true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void RemoveEvent()
        {
            // Each -= removes one subscription and does nothing when none is left, so ten passes
            // clear up to ten stacked copies from each storyboard.
            for (int i = 0; i < 10; i++)
            {
                DisconnectedStateStoryboard.Completed -= DisconnectedStateStoryboard_Completed;
                // The Connected storyboard uses the same handler, so it is cleared too; this keeps
                // a pending Connected completion from stopping a rotation started later.
                ConnectedStateStoryboard.Completed -= DisconnectedStateStoryboard_Completed;
            }
        }

        /// <summary>
        /// Detaches itself from both storyboards before stopping the rotation. Example: Connecting
        /// starts the rotation, Connected then begins its storyboard, and when that storyboard
        /// finishes this handler stops both rotate canvases.
        /// </summary>
        private void DisconnectedStateStoryboard_Completed(object sender, EventArgs e)
        {
            RemoveEvent();
            StopRotate();
        }

        /// <summary>
        /// StartRotate calls RemoveEvent, so a Completed handler left by a Connected or
        /// Disconnected storyboard still running is detached and cannot stop the rotation this
        /// state needs.
        /// </summary>
        public void ConnectingAnimation()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                CheckAnimationFrozen();
                StartRotate();
                ConnectingStateStoryboard.Begin(CircleCanvas, true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Follows the same pattern as DisconnectedAnimation: the rotation keeps running until this
        /// storyboard completes, and then the handler stops it.
        /// </summary>
        public void ConnectedAnimation()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                CheckAnimationFrozen();
                RemoveEvent();
                ConnectedStateStoryboard.Completed += DisconnectedStateStoryboard_Completed;
                ConnectedStateStoryboard.Begin(CircleCanvas, true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Mirrors ConnectingAnimation, using the disconnecting storyboard.
        /// </summary>
        public void DisconnectingAnimation()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                CheckAnimationFrozen();
                StartRotate();
                DisconnectingStateStoryboard.Begin(CircleCanvas, true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Clears handlers first so that an earlier Completed event cannot stop the rotation just
        /// started. Begin with isControllable true is what lets StopStoryboard stop it later.
        /// </summary>
        private void StartRotate()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                RemoveEvent();
                RotateLeftStoryboard?.Begin(RotateLeftCanvas, true);
                RotateRightStoryboard?.Begin(RotateRightCanvas, true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears Completed handlers, then stops each rotation storyboard on its own canvas.
        /// </summary>
        private void StopRotate()
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                RemoveEvent();
                StopStoryboard(RotateLeftStoryboard, RotateLeftCanvas);
                StopStoryboard(RotateRightStoryboard, RotateRightCanvas);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void StopAnimations()
        {
            StopStoryboard(ConnectingStateStoryboard, CircleCanvas);
            StopStoryboard(DisconnectingStateStoryboard, CircleCanvas);
        }

        /// <summary>
        /// Ignores any object that is not this logo. Example: Connecting with _prevState
        /// Disconnecting starts ConnectingAnimation and records Connecting, and a following
        /// Reconnecting sees Connecting and does nothing. If Reconnecting comes first it records
        /// Reconnecting, so a following Connecting starts the animation again.
        /// </summary>
        private static void CurrentStateChanged(DependencyObject depObject, DependencyPropertyChangedEventArgs args)
        {
            if (depObject is not SegmentedAnimatedLogo animatedLogo)
            {
                return;
            }
            Executers.ExecuteInUiThreadSync(() =>
            {
                var state = (CurrentStateAnimation?)args.NewValue;
                switch (state)
                {
                    // Not guarded by _prevState; the callback itself only runs when the value
                    // changes.
                    case CurrentStateAnimation.ClickToConnect:
                        animatedLogo.DisconnectedAnimation();
                        animatedLogo._prevState = state;
                        break;
                    // When _prevState is already Connected no case matches, so nothing runs and
                    // _prevState stays as it is. Null and unlisted states are ignored in the same
                    // way.
                    case CurrentStateAnimation.Connected when animatedLogo._prevState != CurrentStateAnimation.Connected:
                        animatedLogo.ConnectedAnimation();
                        animatedLogo._prevState = state;
                        break;
                    // Canceling shares the disconnecting animation, and the guard compares only
                    // against Disconnecting.
                    case CurrentStateAnimation.Disconnecting or CurrentStateAnimation.Canceling:
                        if (animatedLogo._prevState != CurrentStateAnimation.Disconnecting)
                        {
                            animatedLogo._prevState = CurrentStateAnimation.Disconnecting;
                            animatedLogo.DisconnectingAnimation();
                            animatedLogo._prevState = state;
                        }
                        break;
                    case CurrentStateAnimation.Connecting or CurrentStateAnimation.Reconnecting:
                        if (animatedLogo._prevState != CurrentStateAnimation.Connecting)
                        {
                            animatedLogo._prevState = CurrentStateAnimation.Connecting;
                            animatedLogo.ConnectingAnimation();
                            animatedLogo._prevState = state;
                        }
                        break;
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Replaces each frozen brush with an unfrozen one of the same colour, because a frozen
        /// Freezable cannot be animated; the new object passes the setters' reference check.
        /// Exceptions are logged rather than rethrown, so the caller still begins its storyboard.
        /// </summary>
        private void CheckAnimationFrozen()
        {
            try
            {
                Executers.ExecuteInUiThreadSync(() =>
                {
                    if (CircleColor.IsFrozen)
                        CircleColor = new SolidColorBrush(CircleColor.Color);

                    if (CenterColor.IsFrozen)
                        CenterColor = new SolidColorBrush(CenterColor.Color);

                    if (SmallCircleColor.IsFrozen)
                        SmallCircleColor = new SolidColorBrush(SmallCircleColor.Color);

                    if (MiddleCircleColor.IsFrozen)
                        MiddleCircleColor = new SolidColorBrush(MiddleCircleColor.Color);

                    if (BigCircleColor.IsFrozen)
                        BigCircleColor = new SolidColorBrush(BigCircleColor.Color);

                    if (SegmentSmallCircleColor.IsFrozen)
                        SegmentSmallCircleColor = new SolidColorBrush(SegmentSmallCircleColor.Color);

                    if (SegmentMiddleCircleColor.IsFrozen)
                        SegmentMiddleCircleColor = new SolidColorBrush(SegmentMiddleCircleColor.Color);

                    if (SegmentBigCircleColor.IsFrozen)
                        SegmentBigCircleColor = new SolidColorBrush(SegmentBigCircleColor.Color);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                ApplicationDataManager.WriteError(ex, _logger);
            }
        }

        /// <summary>
        /// Stop acts only on a storyboard begun as controllable on that element, so Begin with
        /// isControllable true comes first; Stop then removes the animated values. A null
        /// storyboard is skipped.
        /// </summary>
        private static void StopStoryboard(Storyboard storyboard, FrameworkElement element)
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                if (storyboard != null)
                {
                    storyboard.Begin(element, true);
                    storyboard.Stop(element);
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}

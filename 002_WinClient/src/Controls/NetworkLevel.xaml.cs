/*
 * Shows a latency value as text and as three coloured bars. Setting Level, directly or through a
 * binding, runs OnLevelChanged. That callback raises PropertyChanged and calls PaintRectangle,
 * which picks the bar brushes by threshold.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using WinClient.Common;
using WinClient.Services.ClientColors;

namespace WinClient.Controls;

/// <summary>
/// Interaction logic for NetworkLevel.xaml
/// </summary>
public partial class NetworkLevel : INotifyPropertyChanged
{
    /// <summary>
    /// Bar brushes are looked up by name through this instance. The null-conditional on
    /// Application.Current means construction does not dereference a missing application.
    /// </summary>
    private readonly ClientColors _clientColors = new(Application.Current?.Resources,
        ApplicationDataManager.Instance.GetCurrentClassLogger());

    public NetworkLevel()
    {
        InitializeComponent();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public long Level
    {
        get => (long)GetValue(LevelProperty);
        set
        {
            SetValue(LevelProperty, value);
            OnPropertyChanged(nameof(Level));
        }
    }

    /// <summary>
    /// The default is 0. WPF calls OnLevelChanged only when the value actually changes, so
    /// PaintRectangle does not run until Level first differs from 0.
    /// </summary>
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(long),
        typeof(NetworkLevel),
        new FrameworkPropertyMetadata((long)0, OnLevelChanged));

    private static void OnLevelChanged(DependencyObject src, DependencyPropertyChangedEventArgs e)
    {
        if (src is NetworkLevel control)
        {
            // This fires on every change, including changes from bindings or styles that never go
            // through the CLR setter.
            control.OnPropertyChanged(nameof(Level));
            control.PaintRectangle();
        }
    }

    private void PaintRectangle()
    {
        TextBlockLatency.Text = Level.ToString(CultureInfo.InvariantCulture);
        var maxSignalBrush = _clientColors.GetByName("NetworkLevel.HasMaxSignal");
        var midSignalBrush = _clientColors.GetByName("NetworkLevel.HasMidSignal");
        var minSignalBrush = _clientColors.GetByName("NetworkLevel.HasMinSignal");
        var noSignalBrush = _clientColors.GetByName("NetworkLevel.NoSignal");


        // Lower values mean a better connection. Below 150, all three bars use the max brush. From
        // 150 to 249, two bars use the mid brush and the top one is blank. At 250 and above, only
        // the lowest bar is coloured, with the min brush. For example, Level 200 takes the middle
        // branch.
        if (Level < 150)
        {
            BorderMin.Background = maxSignalBrush;
            BorderMid.Background = maxSignalBrush;
            BorderMax.Background = maxSignalBrush;
        }
        else if (Level>=150 && Level< 250)
        {
            BorderMin.Background = midSignalBrush;
            BorderMid.Background = midSignalBrush;
            BorderMax.Background = noSignalBrush;
        }
        else
        {
            BorderMin.Background = minSignalBrush;
            BorderMid.Background = noSignalBrush;
            BorderMax.Background = noSignalBrush;
        }
    }
}

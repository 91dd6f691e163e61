/*
 * Declares two enum-valued dependency properties, a feature status colour and a feature status
 * text kind. Each can be used two ways: through instance properties on a ShortcutExtensions
 * object, or through static Set/Get pairs that store the value on any UIElement under the same
 * property key.
 */
using System.Windows;
using WinClient.Models.FeatureShortcuts;

namespace WinClient.Controls.FeatureShortcuts;

public class ShortcutExtensions : DependencyObject
{
    /// <summary>
    /// Reads as FeatureStatusColor.None on any object where no value was set.
    /// </summary>
    public static readonly DependencyProperty FeatureStatusProperty = DependencyProperty.Register("FeatureStatus", typeof(FeatureStatusColor), typeof(ShortcutExtensions), new PropertyMetadata(FeatureStatusColor.None));

    public FeatureStatusColor FeatureStatus
    {
        get { return (FeatureStatusColor)GetValue(FeatureStatusProperty); }
        set { SetValue(FeatureStatusProperty, value); }
    }

    /// <summary>
    /// Writes to the element passed in, not to a ShortcutExtensions instance; GetFeatureStatus
    /// reads it back from that same element.
    /// </summary>
    public static void SetFeatureStatus(UIElement element, FeatureStatusColor value)
    {
        element.SetValue(FeatureStatusProperty, value);
    }

    public static FeatureStatusColor GetFeatureStatus(UIElement element)
    {
        return (FeatureStatusColor)element.GetValue(FeatureStatusProperty);
    }

    /// <summary>
    /// Reads as FeatureTextType.Unknown until a value is set.
    /// </summary>
    public static readonly DependencyProperty FeatureStatusTextProperty = DependencyProperty.Register("FeatureStatusText", typeof(FeatureTextType), typeof(ShortcutExtensions), new PropertyMetadata(FeatureTextType.Unknown));

    public FeatureTextType FeatureStatusText
    {
        get { return (FeatureTextType)GetValue(FeatureStatusTextProperty); }
        set { SetValue(FeatureStatusTextProperty, value); }
    }

    public static void SetFeatureStatusText(UIElement element, FeatureTextType value)
    {
        element.SetValue(FeatureStatusTextProperty, value);
    }

    public static FeatureTextType GetFeatureStatusText(UIElement element)
    {
        return (FeatureTextType)element.GetValue(FeatureStatusTextProperty);
    }
}

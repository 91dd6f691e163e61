using System.Windows;

namespace WinClient.Controls.Tutorial;

/// <summary>
/// The step number a tutorial dot stands for, attached to the dot.
/// </summary>
public static class TutorialHelper
{
    public static readonly DependencyProperty CircleNumberProperty = DependencyProperty.RegisterAttached(
        "CircleNumber", typeof(int), typeof(TutorialHelper), new PropertyMetadata(0));

    public static int GetCircleNumber(DependencyObject element)
    {
        return (int)element.GetValue(CircleNumberProperty);
    }

    public static void SetCircleNumber(DependencyObject element, int value)
    {
        element.SetValue(CircleNumberProperty, value);
    }
}

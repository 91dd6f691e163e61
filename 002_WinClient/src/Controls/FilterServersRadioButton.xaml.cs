/*
 * Wraps a radio button as a filter option whose checked state, description text and two icons are
 * dependency properties, and reports selection changes through its own CheckedChanged event. Each
 * CLR wrapper raises PropertyChanged after SetValue, and each handler forwards the current
 * Description so listeners learn which option changed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinClient.Controls;

/// <summary>
/// Interaction logic for FilterServersRadioButton.xaml
/// </summary>
public partial class FilterServersRadioButton : INotifyPropertyChanged
{
    public FilterServersRadioButton()
    {
        InitializeComponent();
    }

    #region Property changed handler
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters below raise
    /// PropertyChanged without passing a string.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    #endregion

    /// <summary>
    /// Raised from all three handlers below with the same arguments, so listeners cannot tell
    /// checked from unchecked by the event alone and must read IsChecked themselves.
    /// </summary>
    public event EventHandler<FilterTextChangedEventArgs>? CheckedChanged;

    /// <summary>
    /// Forwards a text-changed event as CheckedChanged, carrying Description rather than any text
    /// from the sender.
    /// </summary>
    private void RadioButton_CheckedChanged(object sender, TextChangedEventArgs args)
    {
        CheckedChanged?.Invoke(this, new FilterTextChangedEventArgs(Description));
    }

    #region Dependency properties
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked",
                                                                                              typeof(bool),
                                                                                              typeof(FilterServersRadioButton),
                                                                                              new PropertyMetadata(false));
    /// <summary>
    /// Description defaults to null, so a CheckedChanged raised before it is set carries a null
    /// filter text.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description",
                                                                                                typeof(string),
                                                                                                typeof(FilterServersRadioButton),
                                                                                                new UIPropertyMetadata(null));
    public static readonly DependencyProperty IconTrueProperty = DependencyProperty.Register("IconTrue",
                                                                                                typeof(DrawingImage),
                                                                                                typeof(FilterServersRadioButton),
                                                                                                new UIPropertyMetadata(null));
    public static readonly DependencyProperty IconFalseProperty = DependencyProperty.Register("IconFalse",
                                                                                                typeof(DrawingImage),
                                                                                                typeof(FilterServersRadioButton),
                                                                                                new UIPropertyMetadata(null));
    /// <summary>
    /// PropertyChanged fires only when the value is set through this wrapper; WPF bindings and
    /// direct SetValue calls update the dependency property without running the setter. The
    /// notification also fires when the new value equals the old one.
    /// </summary>
    public bool IsChecked
    {
        get { return (bool)GetValue(IsCheckedProperty); }
        set
        {
            SetValue(IsCheckedProperty, value);
            OnPropertyChanged();
        }
    }
    public string Description
    {
        get { return (string)GetValue(DescriptionProperty); }
        set
        {
            SetValue(DescriptionProperty, value);
            OnPropertyChanged();
        }
    }
    public DrawingImage IconTrue
    {
        get { return (DrawingImage)GetValue(IconTrueProperty); }
        set
        {
            SetValue(IconTrueProperty, value);
            OnPropertyChanged();
        }
    }
    public DrawingImage IconFalse
    {
        get { return (DrawingImage)GetValue(IconFalseProperty); }
        set
        {
            SetValue(IconFalseProperty, value);
            OnPropertyChanged();
        }
    }
    #endregion

    #region On changed
    private void RadioButton_Checked(object sender, RoutedEventArgs e)
    {
        CheckedChanged?.Invoke(this, new FilterTextChangedEventArgs(Description));
    }

    /// <summary>
    /// Unchecking reports the same Description as checking, so a handler that treats every event as
    /// a selection also reacts when this option is deselected.
    /// </summary>
    private void RadioButton_Unchecked(object sender, RoutedEventArgs e)
    {
        CheckedChanged?.Invoke(this, new FilterTextChangedEventArgs(Description));
    }
    #endregion
}

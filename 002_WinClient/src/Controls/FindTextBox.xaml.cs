/*
 * Provides a collapsible search box whose Text and ShowFilterTextBox dependency properties drive
 * filtering. Typing raises TextChanged with the current Text, and hiding the box clears Text and
 * announces an empty filter. Opening it moves keyboard focus into the inner text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace WinClient.Controls;
/// <summary>
/// Interaction logic for FindTextBox.xaml
/// </summary>
public partial class FindTextBox : INotifyPropertyChanged
{
    #region Property changed handler
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    #endregion

    public FindTextBox()
    {
        InitializeComponent();

        // Both assignments go through the CLR setters. Setting ShowFilterTextBox to false runs the
        // hide branch, which clears Text again and raises events that have no subscribers yet at
        // construction time.
        Text = string.Empty;
        ShowFilterTextBox = false;
    }

    #region Dependency properties
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
                                                                                                typeof(string),
                                                                                                typeof(FindTextBox),
                                                                                                new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ShowFilterTextBoxProperty = DependencyProperty.Register("ShowFilterTextBox",
                                                                                                typeof(bool),
                                                                                                typeof(FindTextBox),
                                                                                                new PropertyMetadata(false));

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set
        {
            SetValue(TextProperty, value);
            OnPropertyChanged();
        }
    }

    public event EventHandler<EventArgs>? OnVisibilityChanged;

    public bool ShowFilterTextBox
    {
        get { return (bool)GetValue(ShowFilterTextBoxProperty); }
        set
        {
            SetValue(ShowFilterTextBoxProperty, value);
            OnPropertyChanged();

            // Focus needs FindTextBoxControl, which exists only after InitializeComponent, so the
            // true branch must not run before construction finishes.
            if (value == true)
            {
                FindTextBoxControl.Focus();
            }
            else
            {
                // Text is cleared before the events fire, so a listener reading Text sees an empty
                // string, matching the empty filter sent in TextChanged.
                Text = string.Empty;
                OnVisibilityChanged?.Invoke(this, EventArgs.Empty);
                TextChanged?.Invoke(this, new FilterTextChangedEventArgs(string.Empty));
            }
        }
    }
    #endregion

    #region On changed
    public event EventHandler<FilterTextChangedEventArgs>? TextChanged;

    private void TextBox_TextChanged(object sender, TextChangedEventArgs args)
    {
        // Reports this control's Text dependency property, not the sender's text.
        TextChanged?.Invoke(this, new FilterTextChangedEventArgs(Text));
    }

    private void CloseButtonClick(object sender, RoutedEventArgs e)
    {
        // Goes through the setter so that closing clears the filter and raises both events.
        ShowFilterTextBox = false;
    }
    #endregion
}

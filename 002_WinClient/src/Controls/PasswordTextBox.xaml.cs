/*
 * Exposes the text of an inner PasswordBox as the bindable PasswordText property and syncs both
 * ways. Edits in the box are copied into the property, and property changes are written back into
 * the box.
 */
using System.Windows;
using System.Windows.Controls;


namespace WinClient.Controls;

public partial class PasswordTextBox : UserControl
{
    public PasswordTextBox()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty PasswordTextProperty = DependencyProperty.Register("PasswordText",
        typeof(string), typeof(PasswordTextBox), new PropertyMetadata(null, PasswordPropertyChanged));

    public string PasswordText
    {
        get => (string) GetValue(PasswordTextProperty);
        set => SetValue(PasswordTextProperty, value);
    }

    private static void PasswordPropertyChanged(DependencyObject depObject, DependencyPropertyChangedEventArgs args)
    {
        var control = (PasswordTextBox) depObject;
        var box = control.PasswordBox;
        // The equality check stops the round trip when a change made by OnPasswordChanged arrives
        // back here, so the box is not reset to the value it already holds.
        if (box.Password != control.PasswordText)
            box.Password = control.PasswordText;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs args)
    {
        PasswordText = PasswordBox.Password;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WinClient.Controls;

/// <summary>
/// A dialog overlay.
/// </summary>
[System.Windows.Markup.ContentProperty("VisualContent")]
public partial class DialogOverlay
{
    public DialogOverlay()
    {
        InitializeComponent();
    }

    #region Dependency properties

    /// <summary>
    /// DependencyProperty for the visual content.
    /// </summary>
    public static readonly DependencyProperty VisualContentProperty = DependencyProperty.Register("VisualContent", typeof(object), typeof(DialogOverlay), new PropertyMetadata(null));
    /// <summary>
    /// DependencyProperty determining whether the dialog has a close button.
    /// </summary>
    public static readonly DependencyProperty CloseButtonProperty = DependencyProperty.Register("CloseButton", typeof(bool), typeof(DialogOverlay), new PropertyMetadata(true));

    /// <summary>
    /// Gets or sets VisualContent of this DialogOverlay.
    /// </summary>
    /// <seealso cref="VisualContentProperty"/>
    public object VisualContent
    {
        get { return GetValue(VisualContentProperty); }
        set { SetValue(VisualContentProperty, value); }
    }

    /// <summary>
    /// Gets or sets CloseButton of this DialogOverlay.
    /// </summary>
    /// <seealso cref="CloseButtonProperty"/>
    public bool CloseButton
    {
        get { return (bool)GetValue(CloseButtonProperty); }
        set { SetValue(CloseButtonProperty, value); }
    }
    #endregion

    #region  close button
    void OnCloseButtonClick(object sender, MouseButtonEventArgs args)
    {
        args.Handled = true;
        Close();
    }
    void OnCloseButtonKeyDown(object sender, KeyEventArgs e)
    {
        if (e.IsRepeat != true && (e.Key == Key.Enter || e.Key == Key.Space))
            Close();
    }
    #endregion

    #region methods
    public void Close()
    {
        SetValue(VisibilityProperty, Visibility.Collapsed);
    }
    #endregion
}

/*
 * A user control that puts XAML child content into VisualContent through its ContentProperty
 * attribute. It uses itself as DataContext, so its own XAML can bind straight to that property.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinClient.Controls
{
    /// <summary>
    /// Интерактивная логика для InfoToolTip.xaml
    /// </summary>
    [System.Windows.Markup.ContentPropertyAttribute("VisualContent")]
    public partial class InfoToolTip : UserControl
    {
        public InfoToolTip()
        {
            // Set before InitializeComponent, so bindings built while the XAML loads already
            // resolve against this control.
            DataContext = this;
            InitializeComponent();
        }

        public static readonly DependencyProperty VisualContentProperty =
            DependencyProperty.Register("VisualContent", typeof(object), typeof(InfoToolTip), new PropertyMetadata());

        public object VisualContent
        {
            get { return GetValue(VisualContentProperty); }
            set { SetValue(VisualContentProperty, value); }
        }
    }
}

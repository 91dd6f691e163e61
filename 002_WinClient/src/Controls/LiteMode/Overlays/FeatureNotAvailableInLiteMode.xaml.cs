/*
 * Code-behind that loads its XAML with the control itself as the binding source.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinClient.Controls.LiteMode.Overlays
{
    /// <summary>
    /// Interaction logic for FeatureNotAvailableInLiteMode.xaml
    /// </summary>
    public partial class FeatureNotAvailableInLiteMode : UserControl
    {
        public FeatureNotAvailableInLiteMode()
        {
            // Set before InitializeComponent so that bindings created while the XAML loads resolve
            // against this control's own members.
            DataContext = this;
            InitializeComponent();
        }
    }
}

/*
 * Code-behind that loads its XAML with the control itself as the binding source.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinClient.Controls.LiteMode.Overlays
{
    /// <summary>
    /// Interaction logic for LiteModeActivated.xaml
    /// </summary>
    public partial class LiteModeActivated : UserControl
    {
        public LiteModeActivated()
        {
            // Set first so that bindings made during InitializeComponent resolve against this
            // control.
            DataContext = this;
            InitializeComponent();
        }
    }
}

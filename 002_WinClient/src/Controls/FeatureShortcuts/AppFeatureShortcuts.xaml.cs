/*
 * A WPF user control whose content is defined in its XAML markup.
 */
namespace WinClient.Controls.FeatureShortcuts {
    
    
    /// <summary>
    /// AppFeatureShortcuts
    /// </summary>
    public partial class AppFeatureShortcuts : System.Windows.Controls.UserControl {
        
        public AppFeatureShortcuts() {
            // Loads the XAML-defined elements; named children are unavailable until this runs.
            InitializeComponent();
        }
    }
}

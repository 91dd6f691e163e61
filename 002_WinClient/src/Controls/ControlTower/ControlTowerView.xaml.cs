using System.Windows;
using System.Windows.Controls;
using WinClient.Models.ControlTower;

namespace WinClient.Controls.ControlTower
{
    /// <summary>
    /// The Control Tower panel over the main window; its DataContext is the ControlTowerModel.
    /// </summary>
    public partial class ControlTowerView : UserControl
    {
        public ControlTowerView()
        {
            InitializeComponent();
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            (DataContext as ControlTowerModel)?.BackButtonPressed();
        }
    }
}

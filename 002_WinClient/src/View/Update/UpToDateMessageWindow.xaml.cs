/*
 * Holds a window whose close button hides it instead of closing it, so the same instance can be
 * shown again.
 */
using System.Windows;
using WinClient.Styles.Windows;

namespace WinClient.View.Update
{
    public partial class UpToDateMessageWindow : AppWindow
    {
        public UpToDateMessageWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}

/*
 * Update prompt whose remind-me-later button hides the window through AppWindow's OnHide instead
 * of closing it.
 */
using System.Windows;
using WinClient.Styles.Windows;

namespace WinClient.View.Update
{
    public partial class UpdateWindow : AppWindow
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void RemindMeLaterClick(object sender, RoutedEventArgs e)
        {
            OnHide();
        }
    }
}

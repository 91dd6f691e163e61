/*
 * Hosts the notification list and takes over mouse-wheel scrolling of its scroll viewer.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace WinClient.Controls
{
    public partial class NotificationCenterItems : UserControl
    {
        public NotificationCenterItems()
        {
            InitializeComponent();
        }

        private void PreviewNotificationMouseWheel(object sender, MouseWheelEventArgs args)
        {
            // Subtracting a positive Delta (wheel up) lowers the offset. Marking the event handled
            // stops the default wheel scrolling from also applying.
            NotificationCenterScroll.ScrollToVerticalOffset(NotificationCenterScroll.ContentVerticalOffset - args.Delta);
            args.Handled = true;
        }
    }
}

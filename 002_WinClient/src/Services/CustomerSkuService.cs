/*
 * Reacts to customer-type changes: when the provider reports premium or freemium, it hides the
 * tray icon and calls ProcessUtils.Restart on the UI thread. Subscribe attaches the handler to the
 * provider's event, and Dispose detaches it.
 */
using System;
using System.Windows.Threading;
using WinClient.Common.Entities.Customer;
using WinClient.Helpers;
using WinClient.Providers;
using WinClient.Services.Notification;
using WinClient.ThreadExecuters;

namespace WinClient.Services
{
    public class CustomerSkuService : IDisposable
    {        
        private readonly INotifyIconService _notifyIconService;
        private readonly CustomerInfoProvider _customerInfo;

        public CustomerSkuService(INotifyIconService notifyIconService, CustomerInfoProvider customerInfo)
        {
            _notifyIconService = notifyIconService;
            _customerInfo = customerInfo;
        }

        public void Subscribe()
        {
            // Detaching first keeps repeated Subscribe calls from attaching the handler twice,
            // which would run the hide-and-restart step once per attachment.
            Unsubscribe();

            _customerInfo.CustomerTypeChanged += CustomerTypeChanged;
        }

        private void CustomerTypeChanged(object sender, EventArgs e)
        {
            if (_customerInfo.IsPremium() || _customerInfo.IsFreemium())
            {
                // Runs synchronously on the UI thread, so the tray icon is hidden before the
                // restart call is made.
                DispatcherThread(() =>
                {
                    _notifyIconService.TrayIconVisibility(false);

                    ProcessUtils.Restart();
                });
            }
        }

        private void Unsubscribe()
        {
            _customerInfo.CustomerTypeChanged -= CustomerTypeChanged;
        }

        private static void DispatcherThread(Action action)
        {
            Executers.ExecuteInUiThreadSync(action, DispatcherPriority.Normal);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Detaching happens only on the Dispose path; a call with false does nothing.
            if (disposing)
            {
                Unsubscribe();
            }
        }
    }
}

/*
 * Works out how much of a free plan's data has been used. It takes the backend's total and
 * remaining figures and subtracts the bytes counted locally in the traffic cache. Three things
 * lead to Refresh: a customer data change, which first zeroes the counted bytes unless the push
 * carries no remaining figure; a drop of the VPN connection; and a timer firing every 5 seconds
 * while connected. Each timer tick adds the growth in session bytes to the cache. Refresh
 * recomputes the four bound properties and raises a change for each.
 */
using System;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using WinClient.Common.Entities.Customer;
using WinClient.Helpers;
using WinClient.Models.Caches;
using WinClient.Providers;
using WinClient.Serenity;
using WinClient.Services.VPN;
using WinClient.VPN;

namespace WinClient.Models
{
    /// <summary>
    /// The data allowance of a free plan: the backend's figure less the VPN traffic counted on
    /// this device since then, refreshed while connected.
    /// </summary>
    public class TrafficManagerModel : ObservableObject, IDisposable
    {
        private const double RefreshIntervalMilliseconds = 5000;

        private readonly CustomerInfoProvider _customerInfo;
        private readonly IServiceVPN _serviceVpn;
        private readonly TrafficCache _trafficCache;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so CountTraffic and the
        /// Refresh it calls run off the UI thread.
        /// </summary>
        private readonly Timer _timer = new Timer(RefreshIntervalMilliseconds);
        /// <summary>
        /// The session byte count already added to the cache during the current connection. It is
        /// the baseline each tick subtracts.
        /// </summary>
        private long _sessionBytes;

        public TrafficManagerModel(CustomerInfoProvider customerInfo, IServiceVPN serviceVpn, TrafficCache trafficCache)
        {
            _customerInfo = customerInfo;
            _serviceVpn = serviceVpn;
            _trafficCache = trafficCache;

            _customerInfo.DataChanged += (_, args) =>
            {
                // A push without the traffic figures leaves the backend's figure as it was, so the
                // traffic counted here since then still counts.
                if (args.EventPart is not DataSection { Customer.TrafficLeftMegabytes: null })
                {
                    _trafficCache.Execute(t => t.UsedBytes = 0);
                }

                Refresh();
            };
            _serviceVpn.StateChanged += (_, _) => OnVpnStateChanged();
            _timer.Elapsed += (_, _) => CountTraffic();
            Refresh();
        }

        /// <summary>
        /// Only a free plan with a data limit has an allowance.
        /// </summary>
        public bool IsVisible { get; private set; }

        public long TrafficMaximum { get; private set; }

        public long TrafficValue { get; private set; }

        public string TrafficText { get; private set; }

        public void Refresh()
        {
            long used = 0;
            _trafficCache.Execute(t => used = t.UsedBytes);

            // Missing figures count as 0. Example: total 10000 MB, left 4000 MB and 1000 MB
            // counted here give left 3000 MB and TrafficValue 7000 MB.
            var total = (long)(_customerInfo.TrafficTotalMegabytes ?? 0) * TrafficUsageUtils.MEGABYTE;
            var left = (long)(_customerInfo.TrafficLeftMegabytes ?? 0) * TrafficUsageUtils.MEGABYTE - used;

            // A zero total hides the allowance, and a Premium customer never sees it.
            IsVisible = total > 0 && _customerInfo.GetCustomerType() != CustomerType.Premium;
            TrafficMaximum = total;
            // Clamped to 0..total. Counting beyond the backend's figure makes left negative, and
            // the value then stops at total.
            TrafficValue = Math.Min(total, Math.Max(0, total - left));
            TrafficText = GetTrafficText(TrafficValue, total);

            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(TrafficMaximum));
            OnPropertyChanged(nameof(TrafficValue));
            OnPropertyChanged(nameof(TrafficText));
        }

        internal static string GetTrafficText(long used, long total)
        {
            // This also covers a total of 0, which gives OutOfData.
            if (used >= total)
            {
                return Localization.OutOfData;
            }

            // Less than one gigabyte left shows a fixed text. Otherwise the gigabytes left are
            // formatted into TrafficGb.
            return total - used < TrafficUsageUtils.GIGABYTE
                ? Localization.TrafficLess1Gb
                : string.Format(Localization.TrafficGb, TrafficUsageUtils.GetGigabytesLeft(used, total));
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        private void OnVpnStateChanged()
        {
            if (_serviceVpn.CurrentState == VPNState.Connected)
            {
                // Starting the baseline at zero makes the first tick add everything the connection
                // info reports.
                _sessionBytes = 0;
                _timer.Start();
            }
            else
            {
                // Counts once more before stopping, so traffic since the last tick is not lost.
                CountTraffic();
                _timer.Stop();
            }
        }

        private void CountTraffic()
        {
            var info = _serviceVpn.GetConnectionInfo();
            var sessionBytes = info.SentBytes + info.ReceivedBytes;
            var delta = sessionBytes - _sessionBytes;
            // When nothing new was counted, the cache is left alone and the baseline keeps its
            // value.
            if (delta <= 0)
            {
                return;
            }

            _sessionBytes = sessionBytes;
            _trafficCache.Execute(t => t.UsedBytes += delta);
            Refresh();
        }
    }
}

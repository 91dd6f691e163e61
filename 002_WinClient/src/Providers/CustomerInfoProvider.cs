/*
 * Holds the current customer record in its own inherited CustomerData fields and notifies
 * listeners when it changes. UpdateData merges the non-empty incoming values into that record and
 * raises DataChanged with a snapshot copy. It also raises CustomerTypeChanged when the derived
 * customer type differs from the last one recorded. UpdateStyle stores styling and raises
 * StyleChanged. A LoginSuccessMessage merges a default premium profile over the current fields and
 * forgets the recorded type, so the next update records that type without raising an event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Interfaces;
using WinClient.Messages;
using WinClient.Serenity;

namespace WinClient.Providers
{
    [DebuggerDisplay("{Username} {ClientType} {TrafficLeftMegabytes}/{TrafficTotalMegabytes}" )]
    public class CustomerInfoProvider : CustomerData
    {
        public event EventHandler<EventArguments> CustomerTypeChanged;
        public event EventHandler<EventArguments> DataChanged;
        public event EventHandler<EventArguments> StyleChanged;
        
        private readonly IConfig _config;
        private readonly IBackendSynchronousRequestsService _backendService;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Last customer type seen. Null means unknown, in which case the next UpdateData records
        /// the incoming type instead of comparing against it.
        /// </summary>
        private CustomerType? _currentCustomerType;

        public CustomerInfoProvider(IConfig config, IBackendSynchronousRequestsService backendService)
        {
            _config = config;
            _backendService = backendService;

            WeakReferenceMessenger.Default.Register<LoginSuccessMessage>(this, (_,_) =>
            {
                // CopyData skips null source values, so this reset overwrites only what the
                // default profile sets, plus ActiveVpn and IsDefaultPassword. For example, Email
                // and EndDate keep their previous values. No event is raised.
                CopyData(GetDefaultCustomerData(), this);
                _currentCustomerType = null;
            });
        }

        public async Task BackendUpdate()
        {
            var customerData = (await _backendService.GetCustomerData().ConfigureAwait(false))?.Data;
            if (customerData == null)
            {
                _logger.Warn("Customer data is null");
                // With no new data, the type derived from the currently held fields becomes the
                // baseline for the next comparison.
                _currentCustomerType = this.GetCustomerType();
                return;
            }

            UpdateData(customerData, EventPart.Empty);
        }

        public Styling Style { get; private set; }

        /// <summary>
        /// Synchronized locks on this instance, so UpdateStyle and UpdateData never overlap. Event
        /// handlers run while that lock is held.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateStyle(Styling style, EventPart eventPart)
        {
            Style = style;
            CallInvocators(StyleChanged, eventPart);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateData(CustomerData customerData, EventPart eventPart)
        {
            CopyData(customerData, this);

            if (DataChanged != null)
            {
                CallInvocators(DataChanged, eventPart);
            }

            // The type is derived from the incoming argument, not from the merged record, so
            // fields the argument leaves null are not filled in from earlier updates for this
            // check.
            var clientType = customerData.GetCustomerType();
            if (!_currentCustomerType.HasValue)
            {
                _currentCustomerType = clientType;
                return;
            }

            // The recorded type advances only while CustomerTypeChanged has subscribers; with
            // none, it stays at the last value compared.
            if (CustomerTypeChanged != null)
            {
                if (_currentCustomerType != clientType)
                {
                    _currentCustomerType = clientType;

                    CallInvocators(CustomerTypeChanged, eventPart);
                }
            }
        }

        /// <summary>
        /// Returns the source unless it is null. For a non-nullable value type this means the
        /// source always wins.
        /// </summary>
        internal static TValue GetNotNull<TValue>(TValue targetValue, TValue sourceValue)
        {
            if (sourceValue == null)
                return targetValue;
            return sourceValue;
        }
        private static void CopyData(CustomerData source, CustomerData target)
        {
            // DateTime cannot be null, so default(DateTime) in the source keeps the target's date.
            var GetTimeNotNull = (DateTime targetValue, DateTime sourceValue) => sourceValue == default ? targetValue : sourceValue;
            
            target.Username = GetNotNull(target.Username, source.Username);
            target.Email = GetNotNull(target.Email, source.Email);
            target.ActiveVpn = source.ActiveVpn;
            target.VpnUsername = GetNotNull(target.VpnUsername, source.VpnUsername);
            target.StartDate = GetTimeNotNull(target.StartDate, source.StartDate);
            target.EndDate = GetTimeNotNull(target.EndDate, source.EndDate);
            target.LoginUrl = GetNotNull(target.LoginUrl, source.LoginUrl);
            target.ClientType = GetNotNull(target.ClientType, source.ClientType);
            target.SpeedLimitMbps = GetNotNull(target.SpeedLimitMbps, source.SpeedLimitMbps);
            target.ConnectionsLimit = GetNotNull(target.ConnectionsLimit, source.ConnectionsLimit);
            target.TrafficTotalMegabytes = GetNotNull(target.TrafficTotalMegabytes, source.TrafficTotalMegabytes);
            target.TrafficLeftMegabytes = GetNotNull(target.TrafficLeftMegabytes, source.TrafficLeftMegabytes);
            target.PremiumDate = GetNotNull(target.PremiumDate, source.PremiumDate);
            target.ServerGroup = GetNotNull(target.ServerGroup, source.ServerGroup);
            // A null or empty source list keeps the existing servers.
            target.Servers = (source.Servers?.Any() is true) ? source.Servers : target.Servers;
            target.BestCountry = GetNotNull(target.BestCountry, source.BestCountry);
            target.BestCity = GetNotNull(target.BestCity, source.BestCity);
            target.CountryCode = GetNotNull(target.CountryCode, source.CountryCode);
            target.State = GetNotNull(target.State, source.State);
            target.ActiveConnectionAccessToken = GetNotNull(target.ActiveConnectionAccessToken, source.ActiveConnectionAccessToken);
            // ActiveVpn and IsDefaultPassword are always taken from the source, even when it is a
            // default or partial record.
            target.IsDefaultPassword = source.IsDefaultPassword;
            target.AccountTypeV1 = GetNotNull(target.AccountTypeV1, source.AccountTypeV1);
            target.LocationsInfo = GetNotNull(target.LocationsInfo, source.LocationsInfo);
            target.Addons = GetNotNull(target.Addons, source.Addons);
            target.AvailableAddons = GetNotNull(target.AvailableAddons, source.AvailableAddons);
            target.BestLocationAlgorithm = GetNotNull(target.BestLocationAlgorithm, source.BestLocationAlgorithm);

            // AccountSettings is replaced as a whole. ProtocolsPriority is replaced only when its
            // Win entry is set.
            if (source.AccountSettings != null)
                target.AccountSettings = source.AccountSettings;

            if (source.ProtocolsPriority?.Win != null)
                target.ProtocolsPriority = source.ProtocolsPriority;
        }

        /// <summary>
        /// Profile merged in on login: every plan feature is true and upgrade info is hidden.
        /// Fields left unset here keep their old values through CopyData.
        /// </summary>
        private CustomerData GetDefaultCustomerData() => new CustomerData
        {
            Username = _config.Username,
            ActiveVpn = true,
            ClientType = "PREMIUM",
            IsDefaultPassword = true,
            AccountTypeV1 = false,
            AccountSettings = new AccountSettings
            {
                CurrentPlan = "Premium",
                PlanFeatures = new UpgradeFeatures
                {
                    AdBlocker = true,
                    StreamingSupport = true,
                    ZeroLog = true,
                    UnlimitedData = true,
                    UnlimitedSpeed = true,
                    UnlimitedDevices = true
                },
                ShowFeatures = true,
                ShowUpgradeInfo = false
            }
        };

        private void CallInvocators(Delegate invocators, EventPart eventPart)
        {
            if (invocators != null)
            {
                // One copy per raise is shared by all handlers. The copy is field by field, so
                // referenced objects such as AccountSettings are the same instances this provider
                // holds.
                var buffer = new CustomerData();
                CopyData(this, buffer);
                var localInvocators = invocators.GetInvocationList();
                foreach (EventHandler<EventArguments> handler in localInvocators)
                {
                    try
                    {
                        handler(this, new EventArguments(buffer, eventPart));
                    }
                    catch (Exception ex)
                    {
                        // A throwing handler is logged, and the remaining handlers still run.
                        _logger.Error(ex);
                    }
                }
            }
        }
    }

    public class EventArguments : EventArgs
    {
        public CustomerData Data { get; }
        public EventPart EventPart { get; }

        public EventArguments(CustomerData data, EventPart eventPart)
        {
            Data = data;
            EventPart = eventPart;
        }
    }
}

/*
 * Turns customer data into the bindable account panel state: upgrade visibility, the V1 and
 * dunning flags, the current settings and a localized checklist of plan features. The constructor
 * builds this state once from the provider. It then rebuilds it from the snapshot carried by each
 * DataChanged event, and again on the UI thread whenever a LanguageChangedMessage arrives, so that
 * the feature labels are re-read in the new culture. Every rebuild goes through
 * UpdateAccountDetails under one lock.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.Common.Entities.Customer;
using WinClient.Common;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Providers;
using WinClient.Resources;
using WinClient.ThreadExecuters;

namespace WinClient.Models
{
    public interface IAccountDetailsModel
    {
        AccountSettings Settings { get; }
        string[] CheckMarkItems { get; }
        bool CanUpgradePlan { get; }
        bool HasAccountUpdates { get; }
    }

    public class AccountDetailsModel : ObservableObject, IAccountDetailsModel
    {
        private AccountSettings _settings;
        private bool _canUpgradePlan;
        private bool _hasAccountUpdates;

        public bool IsAccountTypeV1User
        {
            get => _isAccountTypeV1User;
            private set
            {
                _isAccountTypeV1User = value;
                OnPropertyChanged(nameof(IsAccountTypeV1User));
            }
        }

        public bool IsDunningUser
        {
            get => _isDunningUser;
            private set
            {
                _isDunningUser = value;
                OnPropertyChanged(nameof(IsDunningUser));
            }
        }

        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        private readonly object _syncObject = new object();

        private string[] _checkMarkItems;
        private bool _isAccountTypeV1User;
        private bool _isDunningUser;

        public AccountDetailsModel(CustomerInfoProvider customerInfo)
        {
            // The provider is itself a CustomerData, so the first build reads its live fields.
            // Later builds use the snapshot copy passed in the event arguments.
            UpdateAccountDetails(customerInfo);
            
            // DataChanged runs on whichever thread called UpdateData on the provider, so this
            // rebuild and its notifications are not tied to the UI thread. The lock keeps it from
            // interleaving with the language-triggered rebuild.
            customerInfo.DataChanged += (_, arguments) => UpdateAccountDetails(arguments.Data);

            // LoginUrl is read when the command executes, so it follows later data updates.
            UpgradeButtonCommand = new RelayCommand(() => ProcessUtils.StartBrowser(customerInfo.LoginUrl));

            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) =>
            {
                Executers.ExecuteInUiThreadSync(() => { UpdateAccountDetails(customerInfo); }, DispatcherPriority.Normal);
            });
        }

        private void UpdateAccountDetails(CustomerData data)
        {
            lock (_syncObject)
            {
                // Any failure is logged and swallowed, for example a null AccountSettings making
                // the next line throw. Properties assigned before the failing step keep their new
                // values, and the rest keep their old ones.
                try
                {
                    var settings = data.AccountSettings;
                    HasAccountUpdates = settings.ShowUpgradeInfo;
                    IsAccountTypeV1User = data.AccountTypeV1 == true;

                    // Dunning needs all three conditions: a non-V1 account, an EndDate already
                    // passed compared with UtcNow, and ActiveVpn still true. V1 accounts are never
                    // flagged.
                    IsDunningUser = !IsAccountTypeV1User && DateTime.UtcNow > data.EndDate && data.ActiveVpn;

                    Settings = settings;
                    CanUpgradePlan = !string.IsNullOrEmpty(settings.UpgradeButton);
    
                    var builder = new System.Collections.Generic.List<string>();
                    // Falls back from the upgrade offer to the current plan, then to the shared
                    // PremiumFeature set, so a checklist is built even when the account carries
                    // neither.
                    var features = settings.UpgradeFeatures ?? settings.PlanFeatures ?? UpgradeFeatures.PremiumFeature;
                    // These calls fix the checklist order. For example, UnlimitedData true,
                    // ZeroLog null and AdBlocker true give two entries: unlimited data first, then
                    // ad blocker.
                    AddFeature(features, builder, Localization.UnlimitedData, f => f.UnlimitedData);
                    AddFeature(features, builder, Localization.StreamingSupport, f => f.StreamingSupport);
                    AddFeature(features, builder, Localization.UnlimitedSpeed, f => f.UnlimitedSpeed);
                    AddFeature(features, builder, Localization.ZeroLog, f => f.ZeroLog);
                    AddFeature(features, builder, Localization.UnlimitedDevices, f => f.UnlimitedDevices);
                    AddFeature(features, builder, Localization.AdBlocker, f => f.AdBlocker);
    
                    CheckMarkItems = builder.ToArray();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Adds the label only when the selector yields exactly true; false and null both leave the
        /// buffer unchanged.
        /// </summary>
        private static void AddFeature(UpgradeFeatures features, System.Collections.Generic.ICollection<string> buffer, string featureName, Func<UpgradeFeatures, bool?> selector)
        {
            if (selector(features) != true)
            {
                return;
            }

            buffer.Add(featureName);
        }

        /// <summary>
        /// Like the other setters here, this raises PropertyChanged on every assignment, even for
        /// an unchanged value, so each rebuild refreshes all bindings.
        /// </summary>
        public AccountSettings Settings
        {
            get => _settings;
            private set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public string[] CheckMarkItems
        {
            get => _checkMarkItems;
            private set
            {
                _checkMarkItems = value;
                OnPropertyChanged(nameof(CheckMarkItems));
            }
        }

        public System.Windows.Input.ICommand UpgradeButtonCommand { get; }

        public bool CanUpgradePlan
        {
            get => _canUpgradePlan;
            private set
            {
                _canUpgradePlan = value;
                OnPropertyChanged(nameof(CanUpgradePlan));
            }
        }

        public bool HasAccountUpdates
        {
            get => _hasAccountUpdates;
            private set
            {
                _hasAccountUpdates = value;
                OnPropertyChanged(nameof(HasAccountUpdates));
            }
        }
    }
}

/*
 * Backs the Control Tower view: it pulls threat categories from the backend, groups them by
 * category name into selectable groups with a checked state for each item, and shows block
 * statistics plus About and DNS setup overlays. The view opens through OpenControlTowerMessage or
 * ShowControlTowerCommand, and it closes on logout, on any VPN state change or on
 * ConnectVpnCommand. Opening it refreshes the data and activates the shared DnsSettingsModel.
 * Closing it clears the overlays and the selection. Backend calls run on Task.Run, with Waiting
 * holding off overlapping refreshes. Turning groups or items on or off goes through Update, which
 * posts the change and then recomputes the dot indicator from the checked state of every item.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using WinClient.API.Interfaces;
using WinClient.Common.Entities.ControlTower;
using WinClient.Common.Entities.Customer;
using WinClient.DataModel;
using WinClient.Enums;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Providers;
using WinClient.Services.Snowplow;
using WinClient.Services.VPN;
using ThreatCategory = WinClient.Common.Entities.ControlTower.ThreatCategory;

namespace WinClient.Models.ControlTower
{
    public class ControlTowerModel : ExtendedViewModelBase
    {
        private readonly IBackendService _backendService;
        private readonly NetworkIconStorage _networkIconStorage;
        private readonly CustomerInfoProvider _customerInfoProvider;
        private readonly ISnowplowService _snowplowService;
        private ThreatCategoryGroup[] _groups;
        /// <summary>
        /// Works as a counter of waits still open: each true pushes one Guid and each false pops
        /// one, so Waiting stays true until every true has been matched by a false. The Guid values
        /// are never read.
        /// </summary>
        private readonly ConcurrentStack<Guid> _waitingStack = new();
        private bool _isActive;
        private ThreatCategoryGroup _selectedGroup;
        private BlockStatisticModel _blockStatistic;
        private bool _showAboutOverlay;
        private bool _showDnsSetupsOverlay;
        private bool _showControlTowerBack;
        private bool _isDotVisible;

        public bool Waiting
        {
            get => !_waitingStack.IsEmpty;
            set
            {
                // Setting false on an empty stack changes nothing but still raises
                // PropertyChanged.
                if (value)
                {
                    _waitingStack.Push(Guid.NewGuid());
                }
                else if (!_waitingStack.IsEmpty)
                {
                    _waitingStack.TryPop(out _);
                }

                OnPropertyChanged(nameof(Waiting));
            }
        }

        public ThreatCategoryGroup[] Groups
        {
            get => _groups;
            set
            {
                SetField(ref _groups, value, nameof(Groups));
            }
        }

        public ThreatCategoryGroup SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                SetField(ref _selectedGroup, value, nameof(SelectedGroup));
                // HasSelectedGroup is derived, so it gets its own notification or bindings to it
                // would never refresh.
                OnPropertyChanged(nameof(HasSelectedGroup));
            }
        }

        public bool HasSelectedGroup => SelectedGroup != null;

        /// <summary>
        /// Both availability properties cast the provider to CustomerData on every read, and
        /// CustomerDataChanged raises notifications for both when customer data changes.
        /// </summary>
        public bool UserHasThatFeature => ((CustomerData)_customerInfoProvider).HasControlTower();
        public bool ControlTowerAvailableForCurrentUser
        {
            get => UserHasThatFeature || ((CustomerData)_customerInfoProvider).IsControlTowerAvailable();
        }

        public bool IsActive
        {
            get => _isActive;
            private set
            {
                // The early return makes Activated and Deactivated run only on a real transition,
                // so a repeated OpenControlTowerMessage while open does not trigger another fetch.
                if (_isActive == value)
                {
                    return;
                }

                SetField(ref _isActive, value, nameof(IsActive));

                if (IsActive)
                {
                    Activated();
                }
                else
                {
                    Deactivated();
                }
            }
        }
        public bool IsDotVisible
        {
            get => _isDotVisible;
            set
            {
                SetField(ref _isDotVisible, value, nameof(IsDotVisible));
                // The message with the current DNS state is sent on every set, even when the value
                // is unchanged.
                WeakReferenceMessenger.Default.Send(new ControlTowerDnsSettingsMessage(DnsSettingsModel.CurrentState));
            }
        }

        public bool ShowDnsSetupsOverlay
        {
            get => _showDnsSetupsOverlay;
            set
            {
                SetField(ref _showDnsSetupsOverlay, value, nameof(ShowDnsSetupsOverlay));
                // The check reads the property after SetField, so the page-open event is tracked
                // whenever true is assigned, including when the overlay was already shown.
                if (ShowDnsSetupsOverlay)
                {
                    _snowplowService.TrackControlTower("CTPageOpenEvent", "support");
                }
            }
        }
        public bool ShowAboutOverlay
        {
            get => _showAboutOverlay;
            set
            {
                SetField(ref _showAboutOverlay, value, nameof(ShowAboutOverlay));
                if (value)
                {
                    _snowplowService.TrackControlTower("CTPageOpenEvent", "whatis");
                }
            }
        }

        public BlockStatisticModel BlockStatistic
        {
            get => _blockStatistic;
            set => SetField(ref _blockStatistic, value, nameof(BlockStatistic));
        }

        public bool ShowControlTowerBack
        {
            get => _showControlTowerBack;
            set => SetField(ref _showControlTowerBack, value, nameof(ShowControlTowerBack));
        }

        public DnsSettingsModel DnsSettingsModel { get; }

        public ICommand AboutCommand { get; }

        public ICommand ConnectVpnCommand { get; }

        /// <summary>
        /// Settable from outside and may be null, which ConnectVpnCommand guards with a
        /// null-conditional call.
        /// </summary>
        public ICommand PressLogoCommand { get; set; }

        public ICommand ShowControlTowerCommand { get; }

        public ICommand ShowDnsSetupsCommand { get; }

        public ICommand ShowGroupDetailsCommand { get; }

        public ICommand GetControlTowerCommand { get; }

#pragma warning disable CS8632
        public ControlTowerModel(DnsSettingsModel dnsSettingsModel,
            IBackendService backendService,
            NetworkIconStorage networkIconStorage,
            CustomerInfoProvider customerInfoProvider,
            IServiceVPN serviceVpn,
            ISnowplowService snowplowService)
        {
            _backendService = backendService;
            _networkIconStorage = networkIconStorage;
            _customerInfoProvider = customerInfoProvider;
            _snowplowService = snowplowService;
            DnsSettingsModel = dnsSettingsModel;
            // Gives DnsSettingsModel a back-reference to this model. It must be set before any
            // message handler can trigger Activated.
            DnsSettingsModel.ControlTowerModel = this;
            _customerInfoProvider.DataChanged += CustomerDataChanged;
            WeakReferenceMessenger.Default.Register<OpenControlTowerMessage>(this, (_, _) =>
            {
                IsActive = true;
            });
            WeakReferenceMessenger.Default.Register<LogoutMessage>(this, (_, _) =>
            {
                IsActive = false;
                IsDotVisible = false;
            });
            WeakReferenceMessenger.Default.Register<LoginSuccessInitFinishedMessage>(this, (_, _) =>
            {
                LoginSuccessfulInitFinished();
            });
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) =>
            {
                // Refetches on language change only while the view is open, so a closed view does
                // no backend work.
                if (IsActive)
                {
                    UpdateDataFromBackend(true);
                }
            });
            AboutCommand = new RelayCommand(() =>
            {
                // Opening or closing About first clears the selected group, which also hides the
                // back button.
                SetSelectedGroup(null);
                ShowAboutOverlay = !ShowAboutOverlay;
            });
            ShowDnsSetupsCommand = new RelayCommand(() =>
            {
                ShowDnsSetupsOverlay = !ShowDnsSetupsOverlay;
                if (ShowDnsSetupsOverlay)
                {
                    // Closing the DNS overlay through this command leaves ShowControlTowerBack as
                    // it was. Only BackButtonPressed or a selection change resets it.
                    ShowControlTowerBack = true;
                }
            });
            ConnectVpnCommand = new RelayCommand(() =>
            {
                IsActive = false;
                PressLogoCommand?.Execute(this);
            });
            // The command parameter must be a bool, or the cast throws.
            ShowControlTowerCommand = new RelayCommand<object>(s => { IsActive = (bool)s; });
            ShowGroupDetailsCommand = new RelayCommand<ThreatCategoryGroup>(SetSelectedGroup);
            GetControlTowerCommand = new RelayCommand(() =>
            {
                // Passes a null URL when the provider is null.
                ProcessUtils.StartBrowser(_customerInfoProvider?.LoginUrl);
            });
            serviceVpn.StateChanged += OnVpnStateChanged;
        }

        private void OnVpnStateChanged(object sender, EventArgs e)
        {
            IsActive = false;
        }

#pragma warning restore CS8632
        private void LoginSuccessfulInitFinished()
        {
            // After login only the dot is computed and no groups are built. Any exception is
            // logged and swallowed.
            Task.Run(async () =>
            {
                try
                {
                    var checkedCategories = await _backendService.GetCheckedThreatCategories()
                        .ConfigureAwait(false);
                    UpdateDotVisibility(checkedCategories);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            });
        }

        private void CustomerDataChanged(object sender, EventArguments e)
        {
            OnPropertyChanged(nameof(UserHasThatFeature));
            OnPropertyChanged(nameof(ControlTowerAvailableForCurrentUser));
        }

        private void SetSelectedGroup(ThreatCategoryGroup group)
        {
            // The event is tracked on every call, including calls that clear the selection with
            // null from Back, About or Deactivated.
            _snowplowService.TrackControlTower("CTCategoryOpenEvent", "on");
            SelectedGroup = group;
            // The back button is shown exactly when a group is selected.
            ShowControlTowerBack = _selectedGroup != null;
        }

        public void BackButtonPressed()
        {
            ShowControlTowerBack = false;
            SetSelectedGroup(null);
            ShowDnsSetupsOverlay = false;
        }

        private void Activated()
        {
            // Closes the server list before starting the refresh.
            WeakReferenceMessenger.Default.Send<CloseServerListMessage>();
            UpdateDataFromBackend(true);
            DnsSettingsModel.Activated();
            _snowplowService.TrackControlTower("CTPageOpenEvent", "main");
        }

        private void Deactivated()
        {
            ShowAboutOverlay = false;
            SetSelectedGroup(null);
            ShowDnsSetupsOverlay = false;
            DnsSettingsModel.Deactivated();
        }

        private void UpdateDotVisibility(CheckedThreatCategories checkedCategories)
        {
            // A null or empty result hides the dot.
            IsDotVisible = checkedCategories?.Any() ?? false;
        }

        public void UpdateDataFromBackend(bool metadata)
        {
            // A call made while a refresh is running is dropped, not queued, and nothing happens
            // for users without the feature.
            if (!UserHasThatFeature || Waiting)
            {
                return;
            }
            // Waiting is set before the task starts so that a second call returns at once. The
            // finally block clears it on every path, including the early null return.
            Waiting = true;
            Task.Run(async () =>
            {
                try
                {
                    var categories = await _backendService.GetThreatCategories()
                        .ConfigureAwait(false);
                    // On a null result Groups keeps its previous value.
                    if (categories == null)
                    {
                        return;
                    }
                    if (categories.Any())
                    {
                        var checkedCategories = await _backendService.GetCheckedThreatCategories()
                            .ConfigureAwait(false) ?? new CheckedThreatCategories();
                        if (!checkedCategories.Any())
                            _logger.Warn("No checkedCategories found");
                        UpdateDotVisibility(checkedCategories);
                        // Statistics are fetched even when metadata is false but are applied only
                        // when it is true.
                        var blockedStatistics = await _backendService.GetBlockStatistics();

                        // Drops entries with an empty key or no category name, then groups the
                        // rest by category name. Each item is checked if its key matches any
                        // checked id, ignoring case. Example: keys "a" and "B", both in category
                        // "X", with checked ["b"] give one group "X" where "a" is unchecked and
                        // "B" is checked. Groups receive CategoriesUpdate and items receive
                        // GroupsUpdate.
                        Groups = categories
                            .Where(i => !string.IsNullOrEmpty(i.Key) && !string.IsNullOrEmpty(i.Value?.CategoryName))
                            .GroupBy(i => i.Value.CategoryName, pair => pair, (_, i) => i.ToArray())
                            .Select(i => new ThreatCategoryGroup(CategoriesUpdate, _networkIconStorage,
                                i.Select(pair => new ThreatCategoryGroupItem(GroupsUpdate, _networkIconStorage,
                                    pair.Key, pair.Value, checkedCategories.Any(c =>
                                        string.Equals(pair.Key, c, StringComparison.OrdinalIgnoreCase)))).ToArray()))
                            .ToArray();

                        // Icon caching, statistics and reselection happen only when metadata is
                        // true. Every call in this model passes true.
                        if (metadata)
                        {
                            _networkIconStorage.DownloadCache(Groups
                                .SelectMany(g => g.Items.Select(i => i.IconLink.Icon)).ToArray());

                            _networkIconStorage.DownloadCacheSynchronously(Groups
                                .Select(g => g.IconLink.Icon).ToArray());

                            BlockStatistic = new BlockStatisticModel(blockedStatistics);

                            // Groups were rebuilt, so the old selected instance is stale. The
                            // first new group whose every item GroupId appears among the old
                            // selection's items is picked. If none matches, the selection becomes
                            // null and the back button is hidden.
                            if (SelectedGroup != null)
                            {
                                var selected = Groups.FirstOrDefault(g => g.Items
                                    .All(i => SelectedGroup.Items.Any(s =>
                                        string.Equals(s.GroupId, i.GroupId, StringComparison.OrdinalIgnoreCase))));
                                SetSelectedGroup(selected);
                            }
                        }
                    }
                    else
                    {
                        _logger.Warn("No categories found");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                finally
                {
                    Waiting = false;
                }
            });
        }

        /// <summary>
        /// Used for toggles on a whole group. It differs from GroupsUpdate only in the tracked
        /// event name.
        /// </summary>
        private void CategoriesUpdate(bool adds, Action<bool, bool> callbackResult, string[] groupIds)
        {
            _snowplowService.TrackControlTower("CTCategoryConfigEvent", adds ? "on" : "off");
            Update(adds, callbackResult, groupIds);
        }

        /// <summary>
        /// Used for toggles on a single item and passed to each ThreatCategoryGroupItem.
        /// </summary>
        private void GroupsUpdate(bool adds, Action<bool, bool> callbackResult, string[] groupIds)
        {
            _snowplowService.TrackControlTower("CTGroupConfigEvent", adds ? "on" : "off");
            Update(adds, callbackResult, groupIds);
        }

        /// <summary>
        /// The callback always runs and gets (backendResult, adds). backendResult stays false if
        /// the call throws.
        /// </summary>
        private void Update(bool adds, Action<bool, bool> callbackResult, string[] groupIds)
        {
            Task.Run(async () =>
            {
                var backendResult = false;
                try
                {
                    // A null id list is sent as an empty array.
                    groupIds ??= [];
                    backendResult = await _backendService.UpdateCustomerGroups(adds, groupIds).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                finally
                {
                    callbackResult.Invoke(backendResult, adds);
                    // After the callback, the dot is shown when at least one item is checked. If
                    // Groups is null, the comparison with false fails, so the dot is hidden.
                    IsDotVisible = Groups?.All(g => g.Items.All(i => !i.IsChecked)) == false;
                }
            });
        }
    }
}

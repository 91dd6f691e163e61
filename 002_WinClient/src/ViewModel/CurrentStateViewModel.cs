/*
 * Drives the main window. The constructor wires the commands, events and messenger handlers, then
 * leaves the first screen to Startup, which shows the welcome or login window. A
 * LoginSuccessMessage starts LoginSuccess, which loads customer data, location and servers,
 * subscribes to comet and may auto-connect. ConnectAsync and DisconnectAsync share one lock and
 * one cancellation source, so tunnel changes run one at a time and a newer request stops an older
 * one. CurrentStateAnimation is the single shown state from which the connection flags and text
 * derive. Background work goes through Run, and list and window changes go through
 * ExecuteInUiThreadSync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.API;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;
using WinClient.Controls;
using WinClient.DataModel;
using WinClient.Extensions;
using WinClient.Helpers;
using WinClient.Messages;
using WinClient.Models;
using WinClient.Models.Caches;
using WinClient.Models.ControlTower;
using WinClient.Models.FeatureShortcuts;
using WinClient.Providers;
using WinClient.Services.Comet;
using WinClient.Services.ConnectChecker;
using WinClient.Services.ControlTower;
using WinClient.Services.KillSwitch;
using WinClient.Services.Location;
using WinClient.Services.Notification;
using WinClient.Services.ServersList;
using WinClient.Services.Snowplow;
using WinClient.Services.SplitTunneling;
using WinClient.Services.TrayApp;
using WinClient.Services.Update;
using WinClient.Services.VPN;
using WinClient.ThreadExecuters;
using WinClient.View;
using WinClient.VPN;

namespace WinClient.ViewModel;

/// <summary>
/// View model of the main window. It picks the first screen, logs in and out, loads the server
/// list, connects and disconnects, and receives the messages the services and windows send.
/// </summary>
public class CurrentStateViewModel : ObservableObject
{
    /// <summary>
    /// Written to LastSelectedCity in place of a city name when the best-location button picked the
    /// server.
    /// </summary>
    private const string BestLocationCity = "BestLocationServer";

    private readonly IConfig _config;
    private readonly ICommandLine _commandLine;
    private readonly IWindowHelper _windowHelper;
    private readonly IServiceVPN _serviceVpn;
    private readonly IServiceServersList _serversList;
    private readonly IFavoriteCitiesService _favoriteCities;
    private readonly IBestLocation _bestLocation;
    private readonly IGeoData _geoData;
    private readonly IServiceKillSwitch _killSwitch;
    private readonly ISplitTunnelingService _splitTunneling;
    private readonly IServiceConnectChecker _connectChecker;
    private readonly IServiceComet _serviceComet;
    private readonly IServiceUpdate _serviceUpdate;
    private readonly INotifyIconService _notifyIcon;
    private readonly ISnowplowService _snowplow;
    private readonly IBackendSynchronousRequestsService _backend;
    private readonly CustomerInfoProvider _customerInfo;
    private readonly SplitTunnelingCache _splitTunnelingCache;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    /// <summary>
    /// One permit: ConnectAsync and DisconnectAsync each take it and release it in finally, so only
    /// one tunnel change runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Replaced by every ConnectAsync; ConnectAsync, DisconnectAsync and Cancel cancel the current
    /// one, which stops a connect that is running or still waiting for the lock.
    /// </summary>
    private CancellationTokenSource _connectCancellation = new();
    /// <summary>
    /// Replaced as a whole by LoadServers and Logout on the UI thread, and the view is rebuilt over
    /// the new list each time.
    /// </summary>
    private List<VpnServer> _servers = new();
    /// <summary>
    /// Null until the first SetServersView; SortServers and RefreshServers check for that.
    /// </summary>
    private ListCollectionView _serversView;
    private CurrentStateAnimation _animation = CurrentStateAnimation.ClickToConnect;
    private VpnServer _selectedServer;
    private VpnServer _bestLocationServer;
    /// <summary>
    /// Server of the live tunnel. It is set only after a successful connect and cleared by
    /// StopProtection and when the tunnel drops; Reconnect and NeedConnectMessage compare against
    /// it.
    /// </summary>
    private VpnServer _connectedServer;
    /// <summary>
    /// Index from the sort box as read by ServerComparer: 0 and 1 sort by name, 2 and above by
    /// latency.
    /// </summary>
    private int _sorting;
    private bool _favoritesOnly;
    private string _searchText = string.Empty;
    private bool _isWaiting;
    /// <summary>
    /// Set by Startup when no login or username is stored; LoginSuccess reads it once to choose the
    /// credentials panel or the tutorial, then clears it.
    /// </summary>
    private bool _isFirstLaunch;
    private bool _showCredentialsPanel;
    private bool _showTutorial;
    private bool _showOutPeriodPremium;
    private bool _showOutTrafficFreemium;
    private bool _showOutPeriodFreemiumOverquota;
    private bool _showFreemiumUserClickedOnPremium;
    private bool _showOverquotaActivated;

    /// <summary>
    /// The services that register themselves when built (tray icon, customer info, comet
    /// listeners, Control Tower updater) are built here, as nothing else asks for them.
    /// </summary>
    public CurrentStateViewModel(
        IConfig config,
        ICommandLine commandLine,
        IWindowHelper windowHelper,
        IServiceVPN serviceVpn,
        IServiceServersList serversList,
        IFavoriteCitiesService favoriteCities,
        IBestLocation bestLocation,
        IGeoData geoData,
        IServiceKillSwitch killSwitch,
        ISplitTunnelingService splitTunneling,
        IServiceConnectChecker connectChecker,
        IServiceComet serviceComet,
        IServiceUpdate serviceUpdate,
        INotifyIconService notifyIcon,
        ISnowplowService snowplow,
        IBackendSynchronousRequestsService backend,
        CustomerInfoProvider customerInfo,
        SplitTunnelingCache splitTunnelingCache,
        NotificationCenterModel notificationCenterModel,
        TrafficManagerModel trafficManagerModel,
        AppFeatureShortcutsModel appFeatureShortcutsModel,
        ControlTowerModel controlTowerModel,
        ControlTowerExternalAddressUpdater controlTowerExternalAddressUpdater)
    {
        _config = config;
        _commandLine = commandLine;
        _windowHelper = windowHelper;
        _serviceVpn = serviceVpn;
        _serversList = serversList;
        _favoriteCities = favoriteCities;
        _bestLocation = bestLocation;
        _geoData = geoData;
        _killSwitch = killSwitch;
        _splitTunneling = splitTunneling;
        _connectChecker = connectChecker;
        _serviceComet = serviceComet;
        _serviceUpdate = serviceUpdate;
        _notifyIcon = notifyIcon;
        _snowplow = snowplow;
        _backend = backend;
        _customerInfo = customerInfo;
        _splitTunnelingCache = splitTunnelingCache;
        NotificationCenterModel = notificationCenterModel;
        TrafficManagerModel = trafficManagerModel;
        AppFeatureShortcutsModel = appFeatureShortcutsModel;
        ControlTowerModel = controlTowerModel;

        // PressLogo runs off the UI thread through Run; the same command is given to
        // ControlTowerModel below, so its logo press behaves alike.
        ConnectCommand = new RelayCommand(() => Run(PressLogo));
        CancelCommand = new RelayCommand(Cancel);
        // Connects to the best location and stores the marker as the last city. CanExecute is
        // false while no best location is known, and the BestLocationServer setter re-queries it.
        PressBestLocationCommand = new RelayCommand(() =>
        {
            SelectedServer = BestLocationServer;
            _config.LastSelectedCity = BestLocationCity;
            Run(() => ConnectAsync(SelectedServer));
        }, () => BestLocationServer != null);
        // Favorites mode is on only when the chosen text equals the localized Favorites label; any
        // other text, or null args, shows every server.
        FilterCategoriesPanelClick = new RelayCommand<FilterTextChangedEventArgs>(args =>
        {
            _favoritesOnly = args?.Text == Localization.Favorites;
            RefreshServers();
        });
        OpenSettingsCommand = new RelayCommand(() =>
        {
            _windowHelper.Show<SettingsWindow>(false);
            WeakReferenceMessenger.Default.Send(new OpenSettingsWindowMessage());
        });
        TakeTheTourCommand = new RelayCommand(() => ShowTutorial = true);
        LogoutCommand = new RelayCommand(() => new LogoutWindow(nameof(CurrentStateWindow)).Show());
        ExitCommand = new RelayCommand(() => _windowHelper.Show<ExitWindow>(false));
        UpgradeCommand = new RelayCommand(() => ProcessUtils.StartBrowser(_customerInfo.LoginUrl));
        ControlTowerModel.PressLogoCommand = ConnectCommand;

        // VPN state drops and customer changes are handled in OnVpnStateChanged,
        // OnCustomerDataChanged and OnCustomerTypeChanged.
        _serviceVpn.StateChanged += OnVpnStateChanged;
        _customerInfo.DataChanged += OnCustomerDataChanged;
        _customerInfo.CustomerTypeChanged += OnCustomerTypeChanged;
        RegisterMessages();

        // The window that owns this view model is still being built; the first screen follows it.
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Startup));
    }

    #region Bound members

    public NotificationCenterModel NotificationCenterModel { get; }

    public TrafficManagerModel TrafficManagerModel { get; }

    public AppFeatureShortcutsModel AppFeatureShortcutsModel { get; }

    public ControlTowerModel ControlTowerModel { get; }

    public ICommand ConnectCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Typed as RelayCommand rather than ICommand so the BestLocationServer setter can call
    /// NotifyCanExecuteChanged.
    /// </summary>
    public RelayCommand PressBestLocationCommand { get; }

    public ICommand FilterCategoriesPanelClick { get; }

    public ICommand OpenSettingsCommand { get; }

    public ICommand TakeTheTourCommand { get; }

    public ICommand LogoutCommand { get; }

    public ICommand ExitCommand { get; }

    public ICommand UpgradeCommand { get; }

    /// <summary>
    /// The servers of the customer's tier, grouped by country, sorted and filtered.
    /// </summary>
    public ICollectionView Servers => _serversView;

    /// <summary>
    /// SelectedServerText derives from this value, so it is raised with it.
    /// </summary>
    public VpnServer SelectedServer
    {
        get => _selectedServer;
        private set
        {
            SetProperty(ref _selectedServer, value);
            OnPropertyChanged(nameof(SelectedServerText));
        }
    }

    /// <summary>
    /// Set from pool threads in LoadServers and RecomputeBestLocation, so the command re-query is
    /// sent to the UI thread.
    /// </summary>
    public VpnServer BestLocationServer
    {
        get => _bestLocationServer;
        private set
        {
            SetProperty(ref _bestLocationServer, value);
            Executers.ExecuteInUiThreadSync(PressBestLocationCommand.NotifyCanExecuteChanged);
        }
    }

    /// <summary>
    /// Reference equality decides the best-location form. The best server itself shows as the
    /// BestLocation label plus its city; an equal but distinct object shows as city, country; no
    /// selection gives an empty string.
    /// </summary>
    public string SelectedServerText => SelectedServer == null
        ? string.Empty
        : IsBestLocationSelected ? $"{Localization.BestLocation}: {SelectedServer.CityLocalized}"
        : $"{SelectedServer.CityLocalized}, {SelectedServer.CountryLocalized}";

    /// <summary>
    /// Raises the four values derived from it so bound flags and text follow each change.
    /// </summary>
    public CurrentStateAnimation CurrentStateAnimation
    {
        get => _animation;
        private set
        {
            SetProperty(ref _animation, value);
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsConnecting));
            OnPropertyChanged(nameof(IsDisconnected));
            OnPropertyChanged(nameof(StateText));
        }
    }

    /// <summary>
    /// Disconnecting and Canceling make none of IsConnected, IsConnecting and IsDisconnected true,
    /// so PressLogo does nothing in those states.
    /// </summary>
    public bool IsConnected => CurrentStateAnimation == CurrentStateAnimation.Connected;

    public bool IsConnecting => CurrentStateAnimation is CurrentStateAnimation.Connecting or CurrentStateAnimation.Reconnecting;

    public bool IsDisconnected => CurrentStateAnimation == CurrentStateAnimation.ClickToConnect;

    /// <summary>
    /// The Connected text reads _connectedServer, which ConnectAsync sets before it switches to
    /// Connected.
    /// </summary>
    public string StateText => CurrentStateAnimation switch
    {
        CurrentStateAnimation.Connected => string.Format(Localization.YouAreNowConnectedToCityCountry,
            _connectedServer?.CityLocalized, _connectedServer?.CountryLocalized),
        CurrentStateAnimation.Connecting => Localization.ConnectingUpper,
        CurrentStateAnimation.Reconnecting => Localization.ReconnectingUpper,
        CurrentStateAnimation.Disconnecting => Localization.DisconnectingUpper,
        CurrentStateAnimation.Canceling => Localization.CancelingUpper,
        _ => Localization.DisconnectedUpper
    };

    public bool IsGuiStyleSetInTray => _config.GuiWindowStyle == GuiWindowStyle.Tray;

    /// <summary>
    /// Computed on each read, so it is raised by hand after customer data changes (LoginSuccess,
    /// OnCustomerTypeChanged).
    /// </summary>
    public bool IsOverquota => _customerInfo.IsOverquota();

    /// <summary>
    /// True only in favorites mode with no server marked favorite; the search text is not
    /// considered, so a search that hides every favorite still gives false.
    /// </summary>
    public bool IsFavoriteListEmpty => _favoritesOnly && !_servers.Any(s => s.IsFavorite);

    public bool IsWaiting
    {
        get => _isWaiting;
        private set => SetProperty(ref _isWaiting, value);
    }

    /// <summary>
    /// Set after a first launch's log-in when the account still has its default password; cleared
    /// by HideOverlays and CloseTutorialMessage.
    /// </summary>
    public bool ShowCredentialsPanel
    {
        get => _showCredentialsPanel;
        set => SetProperty(ref _showCredentialsPanel, value);
    }

    public bool ShowTutorial
    {
        get => _showTutorial;
        set => SetProperty(ref _showTutorial, value);
    }

    public bool ShowOutPeriodPremium
    {
        get => _showOutPeriodPremium;
        set => SetProperty(ref _showOutPeriodPremium, value);
    }

    public bool ShowOutTrafficFreemium
    {
        get => _showOutTrafficFreemium;
        set => SetProperty(ref _showOutTrafficFreemium, value);
    }

    public bool ShowOutPeriodFreemiumOverquota
    {
        get => _showOutPeriodFreemiumOverquota;
        set => SetProperty(ref _showOutPeriodFreemiumOverquota, value);
    }

    public bool ShowFreemiumUserClickedOnPremium
    {
        get => _showFreemiumUserClickedOnPremium;
        set => SetProperty(ref _showFreemiumUserClickedOnPremium, value);
    }

    public bool ShowOverquotaActivated
    {
        get => _showOverquotaActivated;
        set => SetProperty(ref _showOverquotaActivated, value);
    }

    /// <summary>
    /// Called by the window when a row of the server list is picked.
    /// </summary>
    public void UserHasSelectedServerFromServerList(VpnServer server)
    {
        // An overquota customer cannot change the selection at all, and a null row is ignored.
        if (server == null || IsOverquota)
        {
            return;
        }

        // A premium row picked by a non-premium customer raises the overlay and leaves the
        // selection unchanged; ConnectAsync also refuses while this overlay is up.
        if (server.IsPremium && !_customerInfo.IsPremium())
        {
            ShowFreemiumUserClickedOnPremium = true;
            return;
        }

        SelectedServer = server;
        // Stores the real city, which replaces any best-location marker.
        _config.LastSelectedCity = server.City;
    }

    /// <summary>
    /// Sorting as the sort box lists it: name A-Z, name Z-A, latency low-high, latency high-low.
    /// </summary>
    public void SortServers(int sorting)
    {
        // A negative value becomes 0, name A-Z. Without a view yet, the value waits for
        // SetServersView, which builds its comparer from it.
        _sorting = sorting < 0 ? 0 : sorting;
        if (_serversView != null)
        {
            _serversView.CustomSort = new ServerComparer(_sorting);
        }
    }

    public void SearchServers(string text)
    {
        // Null counts as empty, which turns the search filter off.
        _searchText = text ?? string.Empty;
        RefreshServers();
    }

    #endregion

    #region Start-up, log in and log out

    private void Startup()
    {
        // Not exclusive: the help window opens and start-up carries on.
        if (_commandLine.Help)
        {
            _windowHelper.Show<CommandLineHelpWindow>(false);
        }

        if (_commandLine.RemoveAdapters)
        {
            // Adapter removal runs in the background and is not awaited before the login or
            // welcome window opens.
            Run(_serviceVpn.RemoveAdapters);
        }

        // First launch only when both Login and Username are empty; either one being set leads to
        // the login window.
        if (string.IsNullOrEmpty(_config.Login) && string.IsNullOrEmpty(_config.Username))
        {
            _isFirstLaunch = true;
            _windowHelper.Show<WelcomeWindow>(true);
            return;
        }

        // The login view model signs in by itself when a password is saved.
        _windowHelper.Show<LoginWindow>(true);
    }

    private void LoginSuccess()
    {
        Executers.ExecuteInUiThreadSync(() =>
        {
            // The UI part runs synchronously before the background job: IsWaiting stays true until
            // CometSubscribeFinished clears it.
            IsWaiting = true;
            _windowHelper.Show<CurrentStateWindow>(true);
            // The session counts as signed in only when no login window of any kind exists.
            foreach (var window in Application.Current.Windows.OfType<Window>()
                         .Where(w => w is LoginWindow or WelcomeWindow or CreateAccountWindow).ToList())
            {
                // Iterates the copy made by ToList, because closing a window removes it from
                // Application.Current.Windows.
                window.Close();
            }
        });

        Run(async () =>
        {
            // The prefetch serves the customer data, the server list and the location below.
            _backend.StartupStart();
            // A failure at any step skips the later loads; for example, a geo failure leaves the
            // server list unloaded. The log-in still goes on to the comet subscription.
            try
            {
                await _customerInfo.BackendUpdate().ConfigureAwait(false);
                // Raised after the update because IsOverquota is computed from the customer data.
                OnPropertyChanged(nameof(IsOverquota));
                await _geoData.Update().ConfigureAwait(false);
                await LoadServers(true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                // In finally, so the prefetch is always ended, even when a load throws.
                _backend.StartupFinished();
            }

            // First launch with the default password shows the credentials panel and no tutorial;
            // first launch without it shows the tutorial; later log-ins show neither.
            ShowCredentialsPanel = _isFirstLaunch && _customerInfo.IsDefaultPassword;
            ShowTutorial = _isFirstLaunch && !ShowCredentialsPanel;
            _isFirstLaunch = false;

            // Comet reports CometSubscribeFinished when done, which ends the log-in.
            await _serviceComet.Subscribe().ConfigureAwait(false);

            // The /AutoConnectToCity switch names a city of the user's plan to connect to.
            var autoConnectServer = _servers.ServersUserCanConnect(_customerInfo.GetCustomerType())
                .Find(s => string.Equals(s.City, _commandLine.AutoConnectToCity, StringComparison.OrdinalIgnoreCase));
            // The selection is replaced only when the switch matched a city (case-insensitive)
            // among servers the customer type may use.
            SelectedServer = autoConnectServer ?? SelectedServer;
            // With no selected server, ConnectAsync falls back to the best location.
            if (_config.ApplicationAutoConnect || autoConnectServer != null)
            {
                await ConnectAsync(SelectedServer).ConfigureAwait(false);
            }

            // Runs after the auto-connect has finished, since ConnectAsync is awaited first.
            await _serviceUpdate.CheckUpdateSilent().ConfigureAwait(false);
        });
    }

    private void Logout()
    {
        Run(async () =>
        {
            // Comet is dropped first. DisconnectAsync then waits for the lock, so a connect in
            // progress ends before the list is cleared.
            _serviceComet.Unsubscribe();
            await DisconnectAsync().ConfigureAwait(false);
            NotificationCenterModel.ClearItems();
            // The list, selection and best location are reset on the UI thread; a null
            // BestLocationServer disables the best-location command.
            Executers.ExecuteInUiThreadSync(() =>
            {
                _servers = new List<VpnServer>();
                SetServersView();
                SelectedServer = null;
                BestLocationServer = null;
                HideOverlays();
                _windowHelper.Show<LoginWindow>(true);
            });
        });
    }

    private void HideOverlays()
    {
        // NotificationCenterModel's overlay is also closed, so every overlay is reset before the
        // login window opens.
        ShowCredentialsPanel = ShowTutorial = false;
        ShowOutPeriodPremium = ShowOutTrafficFreemium = ShowOutPeriodFreemiumOverquota = false;
        ShowFreemiumUserClickedOnPremium = ShowOverquotaActivated = false;
        NotificationCenterModel.ShowNotificationCenterOverlay = false;
    }

    #endregion

    #region Server list

    /// <summary>
    /// isInitialLoading is true only from LoginSuccess; customer type changes pass false. Both
    /// values go to SelectingServerAfterLoad.
    /// </summary>
    private async Task LoadServers(bool isInitialLoading)
    {
        var customerType = _customerInfo.GetCustomerType();
        var servers = await _serversList.Get(customerType).ConfigureAwait(false);
        // A null result keeps the previous list, selection and best location.
        if (servers == null)
        {
            _logger.Warn("Servers list is empty");
            return;
        }

        // Latency orders the list and picks the best location; it is only true outside the tunnel.
        if (_serviceVpn.CurrentState != VPNState.Connected)
        {
            // At most 32 probes run at once, each writing only its own server's RoundtripTime;
            // while connected the probe is skipped and servers keep the value they came with.
            Parallel.ForEach(servers, new ParallelOptions { MaxDegreeOfParallelism = 32 },
                server => server.RoundtripTime = _connectChecker.GetLatency(server.IpAddress));
        }

        // Computed from the fresh list before the selection is chosen, as SelectingServerAfterLoad
        // receives it.
        BestLocationServer = await _bestLocation.Calculate(servers, customerType).ConfigureAwait(false);
        var selected = _serversList.SelectingServerAfterLoad(isInitialLoading, customerType, servers, BestLocationServer, SelectedServer);

        // List, selection and view are swapped together on the UI thread, so bindings never see a
        // selection from another list.
        Executers.ExecuteInUiThreadSync(() =>
        {
            _servers = servers;
            SelectedServer = selected;
            SetServersView();
        });
        // Sent after the view is rebuilt over the new list.
        WeakReferenceMessenger.Default.Send(new SortingChangedMessage());
    }

    private void SetServersView()
    {
        // The filter reads _favoritesOnly and _searchText at each Refresh, so later changes apply
        // without rebuilding. Search "ber" keeps any server whose localized city or country
        // contains it, ignoring case; null names count as empty.
        _serversView = new ListCollectionView(_servers)
        {
            Filter = item => item is VpnServer server
                             && (!_favoritesOnly || server.IsFavorite)
                             && (_searchText.Length == 0
                                 || (server.CityLocalized ?? string.Empty).IndexOf(_searchText, StringComparison.CurrentCultureIgnoreCase) >= 0
                                 || (server.CountryLocalized ?? string.Empty).IndexOf(_searchText, StringComparison.CurrentCultureIgnoreCase) >= 0),
            CustomSort = new ServerComparer(_sorting)
        };
        // Groups by CountryCode; ServerComparer's order sets the order within the view.
        _serversView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(VpnServer.CountryCode)));
        // Servers returns the field, so the new view must be announced.
        OnPropertyChanged(nameof(Servers));
        OnPropertyChanged(nameof(IsFavoriteListEmpty));
    }

    private void RefreshServers()
    {
        // Refresh runs on the UI thread and reapplies filter and sort. IsFavoriteListEmpty is
        // raised again because favorites mode may have changed.
        Executers.ExecuteInUiThreadSync(() =>
        {
            _serversView?.Refresh();
            OnPropertyChanged(nameof(IsFavoriteListEmpty));
        });
    }

    private void FavoriteCity(FavoriteCityMessage message)
    {
        if (message.IsFavorite)
        {
            // Favorites are keyed by city together with the premium flag.
            _favoriteCities.Add(message.City, message.IsPremium);
        }
        else
        {
            _favoriteCities.Remove(message.City, message.IsPremium);
        }

        // Flags are pushed into the current server objects before the refresh, so the favorites
        // filter sees the change.
        _favoriteCities.SetValueToServersList(_servers);
        RefreshServers();
    }

    private async Task RecomputeBestLocation()
    {
        // Read before the recompute, because afterwards reference equality with the new best
        // server would no longer hold.
        var wasSelected = IsBestLocationSelected;
        BestLocationServer = await _bestLocation.Calculate(_servers, _customerInfo.GetCustomerType()).ConfigureAwait(false);
        // Only a selection that was the best location follows the new one; a hand-picked server
        // stays selected.
        if (wasSelected)
        {
            SelectedServer = BestLocationServer;
        }
    }

    /// <summary>
    /// Object identity, not value equality; false while no server is selected.
    /// </summary>
    private bool IsBestLocationSelected => SelectedServer != null && ReferenceEquals(SelectedServer, BestLocationServer);

    /// <summary>
    /// Own-tier servers come before premium ones; then by name or by latency as chosen.
    /// </summary>
    internal sealed class ServerComparer : IComparer
    {
        private readonly int _sorting;

        public ServerComparer(int sorting)
        {
            _sorting = sorting;
        }

        public int Compare(object x, object y)
        {
            // Items that are not servers compare as equal.
            if (x is not VpnServer a || y is not VpnServer b)
            {
                return 0;
            }

            // false sorts before true, so non-premium servers come first in every sort mode;
            // reversing never moves premium servers up.
            var result = a.IsPremium.CompareTo(b.IsPremium);
            if (result != 0)
            {
                return result;
            }

            // 2 sorts latency low to high; any value above 2 negates it. For example, 40 vs 120
            // with sorting 3 gives a positive result, so 120 comes first.
            if (_sorting >= 2)
            {
                result = a.RoundtripTime.CompareTo(b.RoundtripTime);
                return _sorting == 2 ? result : -result;
            }

            // Country first, then city, in current culture; only 1 reverses this, other values
            // below 2 keep A-Z.
            result = string.Compare(a.CountryLocalized, b.CountryLocalized, StringComparison.CurrentCulture);
            if (result == 0)
            {
                result = string.Compare(a.CityLocalized, b.CityLocalized, StringComparison.CurrentCulture);
            }

            return _sorting == 1 ? -result : result;
        }
    }

    #endregion

    #region Connect, disconnect, cancel

    private Task PressLogo()
    {
        // While connecting, Cancel turns the state to Canceling, so this press only cancels.
        // Disconnected connects to the selection (best location if none), connected disconnects,
        // and other states do nothing.
        Cancel();
        return IsDisconnected ? ConnectAsync(SelectedServer) : IsConnected ? DisconnectAsync() : Task.CompletedTask;
    }

    private void Cancel()
    {
        // Only Connecting and Reconnecting can be cancelled; Canceling stays shown until the
        // connect sets its final state.
        if (!IsConnecting)
        {
            return;
        }

        CurrentStateAnimation = CurrentStateAnimation.Canceling;
        _connectCancellation.Cancel();
    }

    private async Task ConnectAsync(VpnServer server, bool reconnect = false)
    {
        server ??= BestLocationServer;
        // These returns come before the cancel and the lock, so a refused connect leaves a running
        // one untouched.
        if (server == null || ShowFreemiumUserClickedOnPremium)
        {
            return;
        }

        // The old attempt is cancelled and a new source installed before waiting. Of several
        // queued connects only the latest goes on: press A then B, B cancels A's token, and A's
        // Connect is cancelled or A returns at the check below.
        _connectCancellation.Cancel();
        var cancellation = _connectCancellation = new CancellationTokenSource();
        await _connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The token may be cancelled while waiting for the lock, by a newer connect,
            // DisconnectAsync or Cancel; then no state is touched.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            CurrentStateAnimation = reconnect ? CurrentStateAnimation.Reconnecting : CurrentStateAnimation.Connecting;
            _notifyIcon.SetIcon(TrayStatus.ConnectChanging);
            // The checker stays stopped through the tunnel change and restarts only on success.
            _connectChecker.Stop();
            if (!_config.SilentMode)
            {
                await _serviceUpdate.CheckUpdateAutomatic(null, true).ConfigureAwait(false);
            }

            // For WireGuard, ServiceVPN starts it once it knows the tunnel's addresses.
            if (_config.KillSwitch && _config.VPNType != VPNType.Wireguard)
            {
                // The kill switch lets through only the VPN server and the backend server.
                await _killSwitch.Start(new[] { server.IpAddress, BackendEndpoint.Current.Server }).ConfigureAwait(false);
            }
            else if (!_config.KillSwitch)
            {
                // Leak protection of the last tunnel blocks the DNS look-up of the next server.
                await _killSwitch.Stop().ConfigureAwait(false);
            }

            // Success is judged by the service state afterwards, not by the call returning.
            await _serviceVpn.Connect(server, cancellation.Token).ConfigureAwait(false);

            if (_serviceVpn.CurrentState != VPNState.Connected)
            {
                _logger.Warn($"Connect failed: {_serviceVpn.ErrorReason}");
                // A failed reconnect keeps the kill switch on; a failed user connect stops it.
                await StopProtection(reconnect).ConfigureAwait(false);
                _snowplow.TrackConnection("ConnectionTrackEvent", server.City, server.Name, reconnect ? "reconnect" : "user", _config.VPNType, "failure");
                _notifyIcon.ShowBalloon(Localization.ErrorEstablishingConnectionMessage, NotifyIconWpf.BalloonIcon.Error, Localization.ErrorEstablishingConnection);
                return;
            }

            // Set before the state becomes Connected so StateText can name the server.
            _connectedServer = server;
            if (!_config.KillSwitch)
            {
                // Without the kill switch, only the backend server is covered by leak protection,
                // which a later connect stops again.
                await _killSwitch.StartLeakProtection(BackendEndpoint.Current.Server).ConfigureAwait(false);
            }

            // Split tunnelling is applied for the live tunnel before the Connected state is shown.
            await _splitTunneling.ChangeState(ConnectionEvent.Connected).ConfigureAwait(false);
            SendSplitTunnelingChanged();
            CurrentStateAnimation = CurrentStateAnimation.Connected;
            _notifyIcon.SetIcon(TrayStatus.Connected);
            _snowplow.TrackConnection("ConnectionTrackEvent", server.City, server.Name, reconnect ? "reconnect" : "user", _config.VPNType, "success");
            // These three checks are started and not awaited.
            _ = _connectChecker.ConnectionSuccessful(server.IpAddress);
            _ = _connectChecker.CheckExposed(server.Name);
            _ = _connectChecker.Start();
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect always stops the kill switch, even during a reconnect.
            await StopProtection().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Error(e);
            await StopProtection(reconnect).ConfigureAwait(false);
        }
        finally
        {
            // Reached on every path inside try, including the early return after cancellation.
            _connectLock.Release();
        }
    }

    private async Task DisconnectAsync()
    {
        // Cancelling first lets a connect holding the lock end sooner, so this waits less.
        _connectCancellation.Cancel();
        await _connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // When already disconnected, the state stays put, but the service disconnect and
            // StopProtection still run; a logout while disconnected still stops the kill switch.
            if (!IsDisconnected)
            {
                CurrentStateAnimation = CurrentStateAnimation.Disconnecting;
            }

            _connectChecker.Stop();
            await _serviceVpn.Disconnect().ConfigureAwait(false);
            await StopProtection().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so Logout goes on to clear its state.
            _logger.Error(e);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// The user ends the tunnel, so the kill switch and split tunnelling end with it. A failed
    /// reconnect keeps the kill switch on: the tunnel was lost, not ended.
    /// </summary>
    private async Task StopProtection(bool keepKillSwitch = false)
    {
        if (!keepKillSwitch)
        {
            await _killSwitch.Stop().ConfigureAwait(false);
        }

        // The state resets before the message is sent, so it reports IsConnected false.
        await _splitTunneling.ChangeState(ConnectionEvent.Disconnected).ConfigureAwait(false);
        _connectedServer = null;
        CurrentStateAnimation = CurrentStateAnimation.ClickToConnect;
        _notifyIcon.SetIcon(TrayStatus.Disconnected);
        SendSplitTunnelingChanged();
    }

    /// <summary>
    /// Same server with reconnect=true, so a failure keeps the kill switch; does nothing unless
    /// connected. Used by protocol changes and ping failures.
    /// </summary>
    private Task Reconnect() => IsConnected ? ConnectAsync(_connectedServer, true) : Task.CompletedTask;

    /// <summary>
    /// A tunnel that drops by itself leaves the kill switch on; only the shown state follows it.
    /// </summary>
    private void OnVpnStateChanged(object sender, EventArgs e)
    {
        // Acts only when the UI shows Connected and the service reports Disconnected or Error;
        // state changes during a connect are handled by ConnectAsync.
        if (IsConnected && _serviceVpn.CurrentState is VPNState.Disconnected or VPNState.Error)
        {
            _connectChecker.Stop();
            _connectedServer = null;
            CurrentStateAnimation = CurrentStateAnimation.ClickToConnect;
            _notifyIcon.SetIcon(TrayStatus.Disconnected);
            _notifyIcon.ShowBalloon(Localization.VpnDisconnected, NotifyIconWpf.BalloonIcon.Warning);
            SendSplitTunnelingChanged();
        }
    }

    private void SendSplitTunnelingChanged()
    {
        var hasApplications = false;
        // The flag is set inside the cache's callback; a null or empty app list counts as none.
        _splitTunnelingCache.Execute(s => hasApplications = s.UserSelectedApps?.Count > 0);
        WeakReferenceMessenger.Default.Send(new SplitTunnelingChanged
        {
            SplitTunnelingMode = _config.TunnelMode,
            IsEnabled = _config.IsSplitTunnelingEnabled,
            HasUserApplications = hasApplications,
            IsConnected = IsConnected
        });
    }

    #endregion

    #region Customer data and messages

    private void OnCustomerTypeChanged(object sender, EventArguments args)
    {
        OnPropertyChanged(nameof(IsOverquota));
        // The overlay is raised on becoming overquota and never cleared here.
        if (args.Data.IsOverquota())
        {
            ShowOverquotaActivated = true;
        }

        // The list is reloaded for the new type as a non-initial load.
        Run(() => LoadServers(false));
    }

    private void OnCustomerDataChanged(object sender, EventArguments args)
    {
        var part = args.EventPart;
        // Only parts that have a subject and are not marked Skip become notifications.
        if (part != null && !part.Skip && !string.IsNullOrEmpty(part.Subject))
        {
            NotificationCenterModel.AddNotification(part.Slug, part, part.SentAt, true);
        }
    }

    private void RegisterMessages()
    {
        // The messenger holds this object weakly and runs each handler on the sender's thread.
        var messenger = WeakReferenceMessenger.Default;
        messenger.Register<ShowMainWindowMessage>(this, (_, _) => _windowHelper.ShowCurrentMainWindow());
        messenger.Register<LoginMessage>(this, (_, _) => _windowHelper.Show<LoginWindow>(true));
        messenger.Register<CreateAccountMessage>(this, (_, _) => _windowHelper.Show<CreateAccountWindow>(true));
        messenger.Register<LoginSuccessMessage>(this, (_, _) => LoginSuccess());
        messenger.Register<LogoutMessage>(this, (_, _) => Logout());
        messenger.Register<CometSubscribeFinished>(this, (_, _) =>
        {
            IsWaiting = false;
            WeakReferenceMessenger.Default.Send(new LoginSuccessInitFinishedMessage());
        });
        // Connects unless already connected to the very object now selected; a switch while
        // connected is a reconnect, so its failure keeps the kill switch.
        messenger.Register<NeedConnectMessage>(this, (_, _) =>
        {
            if (!IsConnected || !ReferenceEquals(_connectedServer, SelectedServer))
            {
                Run(() => ConnectAsync(SelectedServer, IsConnected));
            }
        });
        messenger.Register<FavoriteCityMessage>(this, (_, m) => FavoriteCity(m));
        messenger.Register<OpenServerListMessage>(this, (_, _) =>
        {
            NotificationCenterModel.ShowNotificationCenterOverlay = false;
            ControlTowerModel.ShowControlTowerCommand.Execute(false);
        });
        messenger.Register<CloseTutorialMessage>(this, (_, _) => ShowCredentialsPanel = ShowTutorial = false);
        // Settings are applied off the UI thread, without awaiting between messages.
        messenger.Register<SettingsSavedMessage>(this, (_, m) => Run(() => SettingsSaved(m)));
        messenger.Register<ChangedProtocolSettingsMessage>(this, (_, _) => Run(Reconnect));
        messenger.Register<PingFailedMessage>(this, (_, _) => Run(Reconnect));
        messenger.Register<ConnectSuccessMessage>(this, (_, _) =>
            _notifyIcon.ShowBalloon(Localization.SuccessfullyConnected, NotifyIconWpf.BalloonIcon.Info));
        messenger.Register<DisconnectMessage>(this, (_, _) => Run(DisconnectAsync));
        messenger.Register<ConnectionLimitMessage>(this, (_, m) =>
        {
            // Only a session with another access token forces a disconnect; this session's own
            // token is ignored.
            if (m.ActiveConnectionAccessToken != _config.AccessToken)
            {
                Run(DisconnectAsync);
            }
        });
        messenger.Register<OutTrafficMessage>(this, (_, m) =>
        {
            ShowOutTrafficFreemium = true;
            _windowHelper.ShowCurrentMainWindow();
        });
        messenger.Register<OutPeriodMessage>(this, (_, m) =>
        {
            if (m.Data.IsPremium())
            {
                ShowOutPeriodPremium = true;
            }
            else
            {
                ShowOutPeriodFreemiumOverquota = true;
            }

            _windowHelper.ShowCurrentMainWindow();
        });
        messenger.Register<AccountPasswordResetMessage>(this, (_, m) =>
        {
            WeakReferenceMessenger.Default.Send(new LogoutMessage(true));
            _windowHelper.Message(m.Body, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    private async Task SettingsSaved(SettingsSavedMessage message)
    {
        OnPropertyChanged(nameof(IsGuiStyleSetInTray));
        // Connected with the kill switch on gives the full kill switch; connected with it off
        // gives leak protection only. While disconnected, protection stops whatever the new
        // setting.
        if (message.IsKillSwitchChanged)
        {
            if (IsConnected && _config.KillSwitch)
            {
                await _killSwitch.Start(new[] { _connectedServer?.IpAddress, BackendEndpoint.Current.Server }).ConfigureAwait(false);
            }
            else if (IsConnected)
            {
                await _killSwitch.StartLeakProtection(BackendEndpoint.Current.Server).ConfigureAwait(false);
            }
            else
            {
                await _killSwitch.Stop().ConfigureAwait(false);
            }
        }

        if (message.IsSplitTunnelingChanged)
        {
            // Reapplied to the tunnel only when connected; the message is sent either way so
            // listeners see the new settings.
            if (IsConnected)
            {
                await _splitTunneling.ChangeState(ConnectionEvent.Connected).ConfigureAwait(false);
            }

            SendSplitTunnelingChanged();
        }

        if (message.RecomputeBestLocation)
        {
            await RecomputeBestLocation().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs a job off the caller's thread; its failure is logged.
    /// </summary>
    private void Run(Func<Task> job)
    {
        // Task.Run unwraps the Func<Task>, so the continuation sees the job's own failure.
        // Cancelled jobs are not logged, and callers do not wait, so two Run jobs may overlap.
        Task.Run(job).ContinueWith(t => _logger.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    #endregion
}

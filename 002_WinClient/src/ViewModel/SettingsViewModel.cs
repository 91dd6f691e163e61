/*
 * View model behind the settings window. Each time an OpenSettingsWindowMessage arrives, it
 * reloads every bound value from the injected config and the split tunneling and kill switch
 * caches. The user then edits those values through properties and commands, and nothing is written
 * back until SaveSettingsCommand runs. Radio groups (VPN type, auto-connect type, window style,
 * best-location mode, kill switch scope) stay exclusive through private helpers that reset their
 * backing fields and raise a notification for every member of the group. App and website lists are
 * edited in separate chooser windows whose SaveUserChanges events merge results into the
 * observable collections. Importing a file only fills the form; the save step decides what reaches
 * the config and which messages tell the rest of the client what changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using Newtonsoft.Json;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;
using WinClient.Controls.SmartRoute.AppList;
using WinClient.Controls.SmartRoute.WebList;
using WinClient.Helpers;
using WinClient.Helpers.Languages;
using WinClient.Messages;
using WinClient.Models;
using WinClient.Models.Caches;
using WinClient.Providers;
using WinClient.Resources;
using WinClient.Services.Snowplow;
using WinClient.Services.TrayApp;
using WinClient.Services.Update;
using WinClient.ThreadExecuters;
using WinClient.VPN;
using WinClient.View;
using WinClient.View.SplitTunneling;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinClient.Common;

namespace WinClient.ViewModel
{
    /// <summary>
    /// Derives from ObservableObject, so every OnPropertyChanged call here raises
    /// INotifyPropertyChanged for the WPF bindings of the settings window.
    /// </summary>
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The logger comes from ApplicationDataManager rather than NLog's static LogManager, so it
        /// follows whatever logging setup that manager holds.
        /// </summary>
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        #region private-fields

        /// <summary>
        /// Login and Email are filled only by UpdateCurrentSettingsBinding, from the config user
        /// name and the customer info, and have private setters.
        /// </summary>
        private string _login;
        private string _email;

        /// <summary>
        /// Holds the raw text of the application data file shown in the data viewer;
        /// RefreshDataExecute fills it from a background read.
        /// </summary>
        private string _dataText;
        private bool _showLanguages;
        private bool _appDataVisible;
        /// <summary>
        /// The nullable flags back three-state checkboxes; the save step turns null into false with
        /// GetValueOrDefault.
        /// </summary>
        private bool? _applicationAutoStart;
        private bool? _crashReports;
        private bool _dataLoading;

        /// <summary>
        /// The four VPN type flags form one radio group; after UpdateVpnType runs exactly one of
        /// them is true.
        /// </summary>
        private bool _typeAutomatic;
        private bool _typeWireguard;
        private bool _typeIKEv2;
        private bool _typeOpenVPN;
        /// <summary>
        /// OpenVPN protocol is kept as the text "TCP" or "UDP" and the port as text, matching the
        /// config properties they are compared with on save.
        /// </summary>
        private string _openVpnProtocol;
        private string _openVpnPort;
        private bool _openVpnScramble;
        private bool _autoUpdate;
        private bool _silentMode;

        private bool _windowStyleTrayApp;
        private bool _windowStyleCenterScreen;

        private bool _isSplitTunnelingEnabled;
        private bool _isTunnelMode;
        private bool _isBypassMode;

        private bool? _applicationAutoConnect;
        private bool _autoConnectTypeRecommendedCountry;
        private bool _autoConnectTypeConnectToLastSelected;
        private bool _autoConnectTypeRandomFromFavorites;
        private bool _autoConnectTypeRandom;

        /// <summary>
        /// _isAllowChooseKillSwitch is the master kill switch toggle; _isKillSwitchAll and
        /// _isKillSwitchPerApps pick its scope and are kept apart by UpdateKillSwitchState.
        /// </summary>
        private bool _isAllowChooseKillSwitch;
        private bool _isKillSwitchAll;
        private bool _isKillSwitchPerApps;
        private bool? _killSwitchAllowLocal;

        /// <summary>
        /// The chosen algorithm is kept even while automatic selection is on, so turning automatic
        /// off again restores the earlier manual choice; the three bool flags only mirror it for
        /// the radio buttons.
        /// </summary>
        private BestLocationAlgorithm? _bestLocationAlgorithm;
        private bool _bestLocationAutomatically;
        private bool _bestLocationGeo;
        private bool _bestLocationLatency;
        private bool _bestLocationDisabled;

        //services
        private readonly IConfig _config;
        private readonly CustomerInfoProvider _customerInfo;
        private readonly ISnowplowService _snowplowService;
        private readonly IServiceUpdate _serviceUpdate;
        private readonly IWindowHelper _windowHelper;

        private readonly ChooseAppModel _chooseKillSwitchAppModel;
        private readonly SplitTunnelingCache _splitTunnelingSettings;
        private readonly KillSwitchCache _killSwitchSettings;
        private readonly ChooseAppModel _chooseSmartRouteAppModel;
        private readonly ChooseWebsiteModel _chooseWebsiteModel;

        /// <summary>
        /// Parsed JSON of the last imported settings file, read through dynamic member access. It
        /// is reset to null each time the window opens; SaveSettingsExecute reads FavoriteCities
        /// from it.
        /// </summary>
        private dynamic newConfig;

        #endregion

        /// <summary>
        /// Static pass-through to AboutApp, so it is the same text for every instance and never
        /// raises change notifications.
        /// </summary>
        public static string BuildInfo => AboutApp.BuildInfo;

        public string Login
        {
            get => _login;
            private set
            {
                if (_login != value)
                {
                    _login = value;
                    OnPropertyChanged(nameof(Login));
                }
            }
        }

        public string Email
        {
            get => _email;
            private set
            {
                if (_email != value)
                {
                    _email = value;
                    OnPropertyChanged(nameof(Email));
                }
            }
        }

        /// <summary>
        /// Set once in the constructor from the injected model and not replaced later.
        /// </summary>
        public IAccountDetailsModel AccountDetails { get; }

        /// <summary>
        /// Computed on every read from the customer provider; nothing raises a change notification
        /// for it, so a binding sees a new customer type only when it reads the property again.
        /// </summary>
        public bool IsPossibleUpgrade => _customerInfo.GetCustomerType() != CustomerType.Premium;

        public string DataText
        {
            get => _dataText;
            set
            {
                // Null is ignored rather than stored, so the viewer text can only be emptied by
                // assigning string.Empty, as RefreshDataExecute does before each load.
                if (value == null || _dataText == value)
                {
                    return;
                }

                _dataText = value;
                OnPropertyChanged(nameof(DataText));
            }
        }

        /// <summary>
        /// Setter-only property for the tab control binding: leaving the application tab collapses
        /// the language list, while selecting it changes nothing.
        /// </summary>
        public bool ApplicationTabSelected
        {
            set
            {
                if (!value)
                {
                    ShowLanguages = false;
                }
            }
        }

        /// <summary>
        /// No equality guard, so every assignment raises a notification even when the value is
        /// unchanged.
        /// </summary>
        public bool ShowLanguages
        {
            get => _showLanguages;
            set
            {
                _showLanguages = value;
                OnPropertyChanged(nameof(ShowLanguages));
            }
        }

        public bool AppDataVisible
        {
            get => _appDataVisible;
            set
            {
                _appDataVisible = value;
                OnPropertyChanged(nameof(AppDataVisible));
            }
        }

        public bool? ApplicationAutoStart
        {
            get => _applicationAutoStart;
            set
            {
                if (_applicationAutoStart == value)
                {
                    return;
                }

                _applicationAutoStart = value;
                OnPropertyChanged(nameof(ApplicationAutoStart));
            }
        }

        public bool? CrashReports
        {
            get => _crashReports;
            set
            {
                if (_crashReports == value)
                {
                    return;
                }

                _crashReports = value;
                OnPropertyChanged(nameof(CrashReports));
            }
        }

        public bool DataLoading
        {
            get => _dataLoading;
            set
            {
                if (_dataLoading == value)
                {
                    return;
                }

                _dataLoading = value;
                OnPropertyChanged(nameof(DataLoading));
            }
        }

        /// <summary>
        /// Clearing this flag passes false to UpdateVpnType, which then falls through to its last
        /// branch and selects IKEv2, so the group never ends up with nothing chosen.
        /// </summary>
        public bool TypeAutomatic
        {
            get => _typeAutomatic;
            set
            {
                if (_typeAutomatic == value)
                {
                    return;
                }

                _typeAutomatic = value;
                UpdateVpnType(automatic: value);
            }
        }

        /// <summary>
        /// The helper is called with true whatever the new value is, so any change of this property
        /// leaves WireGuard as the only selected type; the IKEv2 and OpenVPN setters below work the
        /// same way.
        /// </summary>
        public bool TypeWireguard
        {
            get => _typeWireguard;
            set
            {
                if (_typeWireguard == value)
                {
                    return;
                }

                _typeWireguard = value;
                UpdateVpnType(wireguard: true);
            }
        }

        public bool TypeIKEv2
        {
            get => _typeIKEv2;
            set
            {
                if (_typeIKEv2 == value)
                {
                    return;
                }

                _typeIKEv2 = value;
                UpdateVpnType(ikev2: true);
            }
        }

        public bool TypeOpenVPN
        {
            get => _typeOpenVPN;
            set
            {
                if (_typeOpenVPN == value)
                {
                    return;
                }

                _typeOpenVPN = value;
                UpdateVpnType(openvpn: true);
            }
        }

        /// <summary>
        /// Works on the backing fields rather than the public properties so the four setters are
        /// not re-entered. All four are cleared first, then one is set in priority order automatic,
        /// IKEv2, OpenVPN, WireGuard; with no flag passed IKEv2 is chosen. For example
        /// UpdateVpnType(openvpn: true) leaves only _typeOpenVPN true. Notifications are raised for
        /// all four because the bindings would otherwise still show the old selection.
        /// </summary>
        private void UpdateVpnType(bool automatic = false, bool openvpn = false, bool ikev2 = false, bool wireguard = false)
        {
            _typeAutomatic = false;
            _typeIKEv2 = false;
            _typeOpenVPN = false;
            _typeWireguard = false;
            if (automatic)
            {
                _typeAutomatic = true;
            }
            else if (ikev2)
            {
                _typeIKEv2 = true;
            }
            else if (openvpn)
            {
                _typeOpenVPN = true;
            }
            else if (wireguard)
            {
                _typeWireguard = true;
            }
            else
            {
                _typeIKEv2 = true;
            }

            OnPropertyChanged(nameof(TypeAutomatic));
            OnPropertyChanged(nameof(TypeOpenVPN));
            OnPropertyChanged(nameof(TypeIKEv2));
            OnPropertyChanged(nameof(TypeWireguard));
        }

        public string OpenVpnProtocol
        {
            get => _openVpnProtocol;
            set
            {
                if (_openVpnProtocol == value)
                {
                    return;
                }

                // Any text other than the exact, case-sensitive "TCP" is stored as "UDP"; "tcp",
                // null and "UDP" all become "UDP". The equality check above compares the raw
                // value, so assigning "tcp" while "UDP" is stored still raises a notification.
                _openVpnProtocol = value == "TCP" ? "TCP" : "UDP";
                OnPropertyChanged(nameof(OpenVpnProtocol));
            }
        }

        public string OpenVPNPort
        {
            get => _openVpnPort;
            set
            {
                if (_openVpnPort == value)
                {
                    return;
                }

                _openVpnPort = value;
                OnPropertyChanged(nameof(OpenVPNPort));
            }
        }

        /// <summary>
        /// Asks TunnelConfig on every read; no change notification is ever raised for it.
        /// </summary>
        public bool WindowsSupportsDco
        {
            get => TunnelConfig.WindowsSupportsDco();
        }

        public bool OpenVPNScramble
        {
            get => _openVpnScramble;
            set
            {
                if (_openVpnScramble == value)
                {
                    return;
                }

                _openVpnScramble = value;
                // The port is assigned through its property, so its own equality check and
                // notification apply; any port set before this point is replaced by 3074 or 1194.
                OpenVPNPort = _openVpnScramble ? "3074" : "1194";

                OnPropertyChanged(nameof(OpenVPNScramble));
                OnPropertyChanged(nameof(OpenVPNPort));
            }
        }

        public bool AutoUpdate
        {
            get => _autoUpdate;
            set
            {
                if (_autoUpdate == value)
                {
                    return;
                }

                _autoUpdate = value;
                OnPropertyChanged(nameof(AutoUpdate));
            }
        }

        public bool SilentMode
        {
            get => _silentMode;
            set
            {
                if (_silentMode == value)
                {
                    return;
                }

                _silentMode = value;
                OnPropertyChanged(nameof(SilentMode));
            }
        }

        /// <summary>
        /// Language list shared with the rest of the window; its Update and Save methods are what
        /// load and persist the checked language.
        /// </summary>
        public AppLanguagesModel AppLanguages { get; }

        public bool WindowStyleTrayApp
        {
            get => _windowStyleTrayApp;
            set
            {
                if (_windowStyleTrayApp == value)
                {
                    return;
                }

                _windowStyleTrayApp = value;
                // Like the VPN type setters, the helper is always told tray, so any change of this
                // property leaves tray style as the single selected option.
                UpdateWindowStyleSelection(tray: true);
            }
        }

        public bool WindowStyleCenterScreen
        {
            get => _windowStyleCenterScreen;
            set
            {
                if (_windowStyleCenterScreen == value)
                {
                    return;
                }

                _windowStyleCenterScreen = value;
                UpdateWindowStyleSelection(center: true);
            }
        }

        /// <summary>
        /// Static and computed from the OS check, so it does not change while the window is open.
        /// </summary>
        public static bool IsSplitTunnelingSupporting => AboutOs.IsWindows10;

        /// <summary>
        /// Each read of these command properties builds a new RelayCommand, so bindings do not
        /// share one command instance across reads.
        /// </summary>
        public ICommand AddWebsiteCommand => new RelayCommand(AddSmartRouteWebsite);

        public ICommand AddSmartRouteApplicationCommand => new RelayCommand(AddSmartRouteApplication);

        /// <summary>
        /// Bound lists of the websites and apps routed by split tunneling; they are filled from the
        /// cache when the window opens, edited through the chooser windows, and written back to the
        /// cache on save.
        /// </summary>
        public ObservableCollection<WebsiteListItem> SelectedWebsites { get; } = new ObservableCollection<WebsiteListItem>();

        public ObservableCollection<ApplicationListItem> SelectedSmartRouteApps { get; } = new ObservableCollection<ApplicationListItem>();

        /// <summary>
        /// These three setters have no equality guard and raise a notification on every assignment.
        /// Tunnel and bypass mode are not tied together here; the code that sets them keeps them
        /// opposite.
        /// </summary>
        public bool IsSplitTunnelingEnabled
        {
            get => _isSplitTunnelingEnabled;
            set
            {
                _isSplitTunnelingEnabled = value;
                OnPropertyChanged(nameof(IsSplitTunnelingEnabled));
            }
        }

        public bool IsTunnelMode
        {
            get => _isTunnelMode;
            set
            {
                _isTunnelMode = value;
                OnPropertyChanged(nameof(IsTunnelMode));
            }
        }

        public bool IsBypassMode
        {
            get => _isBypassMode;
            set
            {
                _isBypassMode = value;
                OnPropertyChanged(nameof(IsBypassMode));
            }
        }

        /// <summary>
        /// Only removals are pushed to the website chooser, so an entry deleted from the settings
        /// list also drops from the chooser. Clear raises a Reset action and Add raises Add, so the
        /// rebuilds in SplitWebsitesListChanged and the import do not echo back into the chooser.
        /// </summary>
        private void SelectedWebsitesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                _chooseWebsiteModel.Update(SelectedWebsites.ToArray());
            }
        }

        /// <summary>
        /// Runs when the website chooser saves: the settings list is rebuilt from the chooser's
        /// checked websites, keeping only those with IsSelected set.
        /// </summary>
        private void SplitWebsitesListChanged(object sender, EventArgs e)
        {
            SelectedWebsites.Clear();
            foreach (var i in _chooseWebsiteModel.CheckedWebsites.Where(i => i.IsSelected))
            {
                SelectedWebsites.Add(i);
            }
        }


        /// <summary>
        /// Shared by the smart route and kill switch choosers. First, each selected entry of the
        /// chooser is added to the bound list unless a case-insensitive path match is already
        /// there; the chooser path is expanded with Path.GetFullPath first, so "C:\Apps\x.exe" and
        /// "c:\apps\X.EXE" count as one app. If anything was added, the chooser list is re-sorted
        /// by Name. Last, bound entries whose matching chooser item, found with Equals, is no
        /// longer selected are removed; bound entries with no match in the chooser stay.
        /// </summary>
        private static void SmartRouteAppsListChanged(ObservableCollection<ApplicationListItem> selectedApps, ChooseAppModel appModel)
        {
            var hasChanges = false;
            // ToArray takes a snapshot so the chooser list can be cleared and refilled further
            // down without disturbing this loop.
            foreach (var checkedApp in appModel.CheckedApps.Where(i => i.IsSelected).ToArray())
            {
                var checkedAppPath = Path.GetFullPath(checkedApp.FilePath);
                if (!selectedApps.Any(i => string.Equals(checkedAppPath, i.FilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    selectedApps.Add(checkedApp);
                    hasChanges = true;
                }
            }

            if (hasChanges)
            {
                // Clear then re-add in Name order reorders the observable list in place, so views
                // bound to it see the sorted order.
                var copyCheckedApps = appModel.CheckedApps.ToArray();
                appModel.CheckedApps.Clear();
                foreach (var app in copyCheckedApps.OrderBy(i => i.Name))
                {
                    appModel.CheckedApps.Add(app);
                }
            }

            // A snapshot is iterated because entries are removed from the same collection inside
            // the loop.
            foreach (var selectedApp in selectedApps.ToArray())
            {
                var checkedApp = appModel.CheckedApps.FirstOrDefault(i => Equals(selectedApp, i));
                if (checkedApp != null && !checkedApp.IsSelected)
                {
                    selectedApps.Remove(selectedApp);
                }
            }
        }

        /// <summary>
        /// The mode is set before Update so the chooser already knows whether it is editing bypass
        /// or tunnel entries when it receives the current selection.
        /// </summary>
        private void AddSmartRouteWebsite()
        {
            SetMode(_chooseWebsiteModel);
            _chooseWebsiteModel.Update(SelectedWebsites.ToArray());
            ChooseWebsiteWindow.Show(_chooseWebsiteModel);
        }

        private void AddSmartRouteApplication()
        {
            SetMode(_chooseSmartRouteAppModel);
            _chooseSmartRouteAppModel.Update(SelectedSmartRouteApps.ToArray(), false);
            ChooseAppWindow.Show(_chooseSmartRouteAppModel);
        }

        /// <summary>
        /// Anything other than bypass mode, including the case where neither flag is set, is sent
        /// to the chooser as Tunnel.
        /// </summary>
        private void SetMode(ChooseAppWebBaseModel model)
        {
            model.Mode = IsBypassMode
                ? SplitTunnelingMode.Bypass
                : SplitTunnelingMode.Tunnel;
        }

        /// <summary>
        /// Clears both fields, then center wins over tray; with no flag passed tray is chosen, so
        /// one of the two is always set afterwards.
        /// </summary>
        private void UpdateWindowStyleSelection(bool tray = false, bool center = false)
        {
            _windowStyleCenterScreen = false;
            _windowStyleTrayApp = false;
            if (center)
            {
                _windowStyleCenterScreen = true;
            }
            else if (tray)
            {
                _windowStyleTrayApp = true;
            }
            else
            {
                _windowStyleTrayApp = true;
            }

            OnPropertyChanged(nameof(WindowStyleCenterScreen));
            OnPropertyChanged(nameof(WindowStyleTrayApp));
        }

        public bool? ApplicationAutoConnect
        {
            get => _applicationAutoConnect;
            set
            {
                if (_applicationAutoConnect == value)
                {
                    return;
                }

                _applicationAutoConnect = value;
                OnPropertyChanged(nameof(ApplicationAutoConnect));
            }
        }

        public bool AutoConnectTypeRecommendedCountry
        {
            get => _autoConnectTypeRecommendedCountry;
            set
            {
                if (_autoConnectTypeRecommendedCountry == value)
                {
                    return;
                }

                _autoConnectTypeRecommendedCountry = value;
                // As with the other radio setters, the helper is always called with this option's
                // own flag, so any change of the property selects this option.
                UpdateAutoconnectSelection(recommended: true);
            }
        }

        public bool AutoConnectTypeConnectToLastSelected
        {
            get => _autoConnectTypeConnectToLastSelected;
            set
            {
                if (_autoConnectTypeConnectToLastSelected == value)
                {
                    return;
                }

                _autoConnectTypeConnectToLastSelected = value;
                UpdateAutoconnectSelection(lastSelected: true);
            }
        }

        public bool AutoConnectTypeRandomFromFavorites
        {
            get => _autoConnectTypeRandomFromFavorites;
            set
            {
                if (_autoConnectTypeRandomFromFavorites == value)
                {
                    return;
                }

                _autoConnectTypeRandomFromFavorites = value;
                UpdateAutoconnectSelection(randomFavorites: true);
            }
        }

        public bool AutoConnectTypeRandom
        {
            get => _autoConnectTypeRandom;
            set
            {
                if (_autoConnectTypeRandom == value)
                {
                    return;
                }

                _autoConnectTypeRandom = value;
                UpdateAutoconnectSelection(random: true);
            }
        }

        /// <summary>
        /// Priority is recommended, last selected, random, random from favorites; with no flag
        /// passed recommended is chosen. For example UpdateAutoconnectSelection(random: true)
        /// leaves only _autoConnectTypeRandom true, and all four notifications refresh the radio
        /// buttons.
        /// </summary>
        private void UpdateAutoconnectSelection(bool recommended = false, bool lastSelected = false, bool random = false, bool randomFavorites = false)
        {
            _autoConnectTypeRecommendedCountry = false;
            _autoConnectTypeConnectToLastSelected = false;
            _autoConnectTypeRandom = false;
            _autoConnectTypeRandomFromFavorites = false;
            if (recommended)
            {
                _autoConnectTypeRecommendedCountry = true;
            }
            else if (lastSelected)
            {
                _autoConnectTypeConnectToLastSelected = true;
            }
            else if (random)
            {
                _autoConnectTypeRandom = true;
            }
            else if (randomFavorites)
            {
                _autoConnectTypeRandomFromFavorites = true;
            }
            else
            {
                _autoConnectTypeRecommendedCountry = true;
            }

            OnPropertyChanged(nameof(AutoConnectTypeRecommendedCountry));
            OnPropertyChanged(nameof(AutoConnectTypeConnectToLastSelected));
            OnPropertyChanged(nameof(AutoConnectTypeRandom));
            OnPropertyChanged(nameof(AutoConnectTypeRandomFromFavorites));
        }

        public ICommand AddKillSwitchApplicationCommand => new RelayCommand(AddKillSwitchApplication);

        public bool IsAllowChooseKillSwitch
        {
            get => _isAllowChooseKillSwitch;
            set
            {
                if (_isAllowChooseKillSwitch == value)
                {
                    return;
                }

                _isAllowChooseKillSwitch = value;
                OnPropertyChanged(nameof(IsAllowChooseKillSwitch));
            }
        }

        /// <summary>
        /// The notification is raised before UpdateKillSwitchState, which raises it again along
        /// with the per-apps one after clearing the other scope.
        /// </summary>
        public bool IsKillSwitchAll
        {
            get => _isKillSwitchAll;
            set
            {
                if (_isKillSwitchAll == value)
                {
                    return;
                }

                _isKillSwitchAll = value;
                OnPropertyChanged(nameof(IsKillSwitchAll));

                UpdateKillSwitchState(ksAll: value);
            }
        }

        public bool IsKillSwitchPerApps
        {
            get => _isKillSwitchPerApps;
            set
            {
                if (_isKillSwitchPerApps == value)
                {
                    return;
                }

                _isKillSwitchPerApps = value;
                OnPropertyChanged(nameof(IsKillSwitchPerApps));

                UpdateKillSwitchState(ksPerApps: value);
            }
        }

        /// <summary>
        /// Apps the kill switch applies to when per-app scope is chosen; filled from the kill
        /// switch cache on open and written back on save.
        /// </summary>
        public ObservableCollection<ApplicationListItem> SelectedKillSwitchApps { get; } = new ObservableCollection<ApplicationListItem>();

        public bool? KillSwitchAllowLocal
        {
            get => _killSwitchAllowLocal;
            set
            {
                if (_killSwitchAllowLocal == value)
                {
                    return;
                }

                _killSwitchAllowLocal = value;
                OnPropertyChanged(nameof(KillSwitchAllowLocal));
            }
        }

        /// <summary>
        /// Setting one scope to true clears the other field. Setting one to false changes nothing
        /// else, so both scopes can be false at once; the load and import paths check for that and
        /// fall back to the all-apps scope with the master toggle off.
        /// </summary>
        private void UpdateKillSwitchState(bool ksAll = false, bool ksPerApps = false)
        {
            if (ksAll)
            {
                _isKillSwitchPerApps = false;
            }
            else if (ksPerApps)
            {
                _isKillSwitchAll = false;
            }

            OnPropertyChanged(nameof(IsKillSwitchAll));
            OnPropertyChanged(nameof(IsKillSwitchPerApps));
        }

        /// <summary>
        /// Unlike the smart route choosers, no split tunneling mode is set on this model before it
        /// is shown.
        /// </summary>
        private void AddKillSwitchApplication()
        {
            _chooseKillSwitchAppModel.Update(SelectedKillSwitchApps.ToArray(), false);
            ChooseAppWindow.Show(_chooseKillSwitchAppModel);
        }

        /// <summary>
        /// Stores both inputs, clears the three manual flags, and sets one of them only when
        /// automatic is off. For example (false, BestLatency) sets only _bestLocationLatency;
        /// (false, null) or an unlisted value falls to Geo; (true, BestLatency) leaves all three
        /// false while still remembering BestLatency for later.
        /// </summary>
        private void UpdateBestLocationAlgorithmFlags(bool automatically, BestLocationAlgorithm? algorithm)
        {
            _bestLocationAlgorithm = algorithm;
            _bestLocationAutomatically = automatically;
            _bestLocationGeo = _bestLocationLatency = _bestLocationDisabled = false;
            if (!automatically)
            {
                switch (algorithm)
                {
                    case BestLocationAlgorithm.GeoLocation:
                        _bestLocationGeo = true;
                        break;
                    case BestLocationAlgorithm.BestLatency:
                        _bestLocationLatency = true;
                        break;
                    case BestLocationAlgorithm.Disabled:
                        _bestLocationDisabled = true;
                        break;
                    default:
                        _bestLocationGeo = true;
                        break;
                }
            }

            OnPropertyChanged(nameof(BestLocationGeo));
            OnPropertyChanged(nameof(BestLocationLatency));
            OnPropertyChanged(nameof(BestLocationDisabled));
            OnPropertyChanged(nameof(BestLocationAutomatically));
        }

        /// <summary>
        /// No equality guard, and the flags are rebuilt from the stored algorithm, so unchecking
        /// automatic brings back the last manual algorithm.
        /// </summary>
        public bool BestLocationAutomatically
        {
            get => _bestLocationAutomatically;
            set
            {
                _bestLocationAutomatically = value;
                OnPropertyChanged(nameof(BestLocationAutomatically));

                UpdateBestLocationAlgorithmFlags(value, _bestLocationAlgorithm);
            }
        }

        /// <summary>
        /// Any change, even to false, hands GeoLocation to the helper, which turns automatic off
        /// and makes Geo the only manual flag; the latency and disabled setters below follow the
        /// same pattern.
        /// </summary>
        public bool BestLocationGeo
        {
            get => _bestLocationGeo;
            set
            {
                if (_bestLocationGeo == value)
                {
                    return;
                }

                _bestLocationGeo = value;
                UpdateBestLocationAlgorithmFlags(automatically: false, algorithm: BestLocationAlgorithm.GeoLocation);

                OnPropertyChanged(nameof(BestLocationGeo));
            }
        }

        public bool BestLocationLatency
        {
            get => _bestLocationLatency;
            set
            {
                if (_bestLocationLatency == value)
                {
                    return;
                }

                _bestLocationLatency = value;
                UpdateBestLocationAlgorithmFlags(automatically: false, algorithm: BestLocationAlgorithm.BestLatency);

                OnPropertyChanged(nameof(BestLocationLatency));
            }
        }

        public bool BestLocationDisabled
        {
            get => _bestLocationDisabled;
            set
            {
                if (_bestLocationDisabled == value)
                {
                    return;
                }

                _bestLocationDisabled = value;
                UpdateBestLocationAlgorithmFlags(automatically: false, algorithm: BestLocationAlgorithm.Disabled);

                OnPropertyChanged(nameof(BestLocationDisabled));
            }
        }

        /// <summary>
        /// All dependencies are injected. The two ChooseAppModel parameters share a type and are
        /// told apart only by position: the first drives smart route apps, the second kill switch
        /// apps.
        /// </summary>
        public SettingsViewModel(
            IConfig config,
            AppLanguagesModel appLanguages,
            ISnowplowService snowplowService,
            IServiceUpdate serviceUpdate,
            IWindowHelper windowHelper,
            SplitTunnelingCache splitTunnelingSettings,
            KillSwitchCache killSwitchSettings,
            ChooseAppModel chooseSmartRouteAppModel,
            ChooseWebsiteModel chooseWebsiteModel,
            CustomerInfoProvider customerInfo,
            ChooseAppModel chooseKillSwitchAppModel,
            IAccountDetailsModel accountDetailsModel)
        {
            _config = config;
            _customerInfo = customerInfo;
            AppLanguages = appLanguages;
            _snowplowService = snowplowService;
            _chooseSmartRouteAppModel = chooseSmartRouteAppModel;
            _chooseWebsiteModel = chooseWebsiteModel;
            _serviceUpdate = serviceUpdate;
            _windowHelper = windowHelper;
            _chooseKillSwitchAppModel = chooseKillSwitchAppModel;
            _splitTunnelingSettings = splitTunnelingSettings;
            _killSwitchSettings = killSwitchSettings;
            AccountDetails = accountDetailsModel;
            // WeakReferenceMessenger keeps only a weak reference to this recipient. Every
            // OpenSettingsWindowMessage reloads the whole form from the config, which discards
            // unsaved edits from an earlier session.
            WeakReferenceMessenger.Default.Register<OpenSettingsWindowMessage>(this, (_, _) => { UpdateCurrentSettingsBinding(); });

            // Both app choosers use the same merge routine, each with its own bound collection.
            _chooseSmartRouteAppModel.SaveUserChanges += (_, _) => SmartRouteAppsListChanged(SelectedSmartRouteApps, _chooseSmartRouteAppModel);
            _chooseKillSwitchAppModel.SaveUserChanges += (_, _) => SmartRouteAppsListChanged(SelectedKillSwitchApps, _chooseKillSwitchAppModel);

            _chooseWebsiteModel.SaveUserChanges += SplitWebsitesListChanged;
            // Hooked so that removals from the settings list reach the website chooser; see
            // SelectedWebsitesChanged.
            SelectedWebsites.CollectionChanged += SelectedWebsitesChanged;
        }

        /// <summary>
        /// DataLoading acts as a guard so overlapping requests are dropped while a read is running.
        /// The text is emptied at once, the file is read on the thread pool, and the result is
        /// posted back to the UI thread together with the end of the loading state. A missing file
        /// or a read error, which is logged, leaves the text empty.
        /// </summary>
        private void RefreshDataExecute()
        {
            if (DataLoading)
            {
                return;
            }

            DataLoading = true;
            DataText = string.Empty;

            Task.Run(() =>
                     {
                         var fileText = string.Empty;
                         try
                         {
                             var appDataFile = ApplicationDataManager.AppDataFile;
                             if (File.Exists(appDataFile))
                             {
                                 fileText = File.ReadAllText(appDataFile);
                             }
                         }
                         catch (Exception exception)
                         {
                             _logger.Error(exception);
                         }

                         // DataText and DataLoading are bound properties, so they are set on the
                         // UI thread.
                         Executers.ExecuteInUiThreadSync(() =>
                                                         {
                                                             DataText = fileText;
                                                             DataLoading = false;
                                                         });
                     });
        }

        /// <summary>
        /// An async lambda given to RelayCommand becomes an async void action, so the command
        /// returns before the update check finishes.
        /// </summary>
        public ICommand CheckUpdateCommand => new RelayCommand(async () =>
                                                               {
                                                                   // Check for updates in any case, regardless of the 'silent' mode
                                                                   await _serviceUpdate.CheckUpdateAtUserRequest(null).ConfigureAwait(false);
                                                               });

        /// <summary>
        /// Reads the whole application data file and hands it to ExportDataExecute; when the file
        /// does not exist nothing happens, and read errors are logged.
        /// </summary>
        public ICommand SaveDataCommand => new RelayCommand(() =>
                                                            {
                                                                try
                                                                {
                                                                    var appDataFile = ApplicationDataManager.AppDataFile;
                                                                    if (File.Exists(appDataFile))
                                                                    {
                                                                        ExportDataExecute(File.ReadAllText(appDataFile));
                                                                    }
                                                                }
                                                                catch (Exception exception)
                                                                {
                                                                    _logger.Error(exception);
                                                                }
                                                            });

        public ICommand ClearAppDataCommand => new RelayCommand(() =>
                                                                {
                                                                    ClearAppDataExecute();
                                                                });

        /// <summary>
        /// The pattern match rules out a null provider or URL and IsNullOrEmpty also rules out an
        /// empty one; only then is the analytics event sent with a payload of View set to
        /// "preferences" and the login page opened.
        /// </summary>
        public ICommand UpgradeToPremiumCommand => new RelayCommand(() =>
                                                    {
                                                        if (_customerInfo is {LoginUrl: { }} && !string.IsNullOrEmpty(_customerInfo.LoginUrl))
                                                        {
                                                            _snowplowService.TrackApplication("CTAButtonClick", string.Empty, JsonConvert.SerializeObject(new
                                                            {
                                                                View = "preferences"
                                                            }));
                                                            ProcessUtils.StartBrowser(_customerInfo.LoginUrl);
                                                        }
                                                    });

        /// <summary>
        /// Copies the data file text, or an empty string when the file is missing; clipboard or
        /// read failures are only logged.
        /// </summary>
        public ICommand CopyToClipBoardCommand => new RelayCommand<object>(_ =>
                                                                           {
                                                                               var appDataFile = ApplicationDataManager.AppDataFile;
                                                                               try
                                                                               {
                                                                                   System.Windows.Clipboard.SetText(File.Exists(appDataFile) ? File.ReadAllText(appDataFile) : string.Empty);
                                                                               }
                                                                               catch (Exception exception)
                                                                               {
                                                                                   _logger.Error(exception);
                                                                               }
                                                                           });

        /// <summary>
        /// The three static commands pass a fixed address to ProcessUtils.StartBrowser and use no
        /// instance state.
        /// </summary>
        public static ICommand TermsOfServiceCommand => new RelayCommand(() =>
                                                                         {
                                                                             ProcessUtils.StartBrowser("https://calronex.com/terms-of-service/");
                                                                         });

        public static ICommand PrivacyPolicyCommand => new RelayCommand(() =>
                                                                        {
                                                                            ProcessUtils.StartBrowser("https://calronex.com/privacy-policy/");
                                                                        });

        public static ICommand ContactSupportCommand => new RelayCommand(() =>
                                                                         {
                                                                             ProcessUtils.StartBrowser("https://support.calronex.com/home/");
                                                                         });

        /// <summary>
        /// Writes _config.Export() to a file in a folder picked by the user. The name is AppName,
        /// then the current local time as "yyyy-MM-dd HH-mm", then " Settings.json", so two exports
        /// in the same minute get the same name and the older file is deleted first. Explorer is
        /// then opened with that file selected. Any error is logged and a warning is shown only
        /// while the settings window is the active window.
        /// </summary>
        public ICommand ExportSettingsToFile => new RelayCommand(() =>
                                                                 {
                                                                     using (var fsd = new FolderBrowserDialog())
                                                                     {
                                                                         try
                                                                         {
                                                                             // An empty SelectedPath makes the dialog open
                                                                             // without a preselected folder.
                                                                             fsd.SelectedPath = string.Empty;

                                                                             if (fsd.ShowDialog() == DialogResult.OK)
                                                                             {
                                                                                 if (string.IsNullOrEmpty(fsd.SelectedPath))
                                                                                 {
                                                                                     return;
                                                                                 }

                                                                                 var fullPath = Path.Combine(fsd.SelectedPath, AboutApp.AppName + $" {DateTime.Now:yyyy-MM-dd HH-mm}" + " Settings.json");
                                                                                 // The folder is created if it does not exist when
                                                                                 // the dialog returns.
                                                                                 if (!Directory.Exists(fsd.SelectedPath))
                                                                                 {
                                                                                     Directory.CreateDirectory(fsd.SelectedPath);
                                                                                 }

                                                                                 if (File.Exists(fullPath))
                                                                                 {
                                                                                     File.Delete(fullPath);
                                                                                 }

                                                                                 File.WriteAllText(fullPath, _config.Export());
                                                                                 Process.Start("explorer.exe", "/select,\"" + fullPath + "\"");
                                                                             }
                                                                         }
                                                                         catch (Exception e)
                                                                         {
                                                                             _logger.Error(e);
                                                                             Executers.ExecuteInUiThreadSync(() =>
                                                                                                             {
                                                                                                                 var wndSettings = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                                                                                                                 if (wndSettings is {IsActive: true})
                                                                                                                 {
                                                                                                                     _windowHelper.Message(Localization.ErrorSettingsExportMessage, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, wndSettings);
                                                                                                                 }
                                                                                                             });
                                                                         }
                                                                     }
                                                                 });

        /// <summary>
        /// Loads a settings file into the form without touching the config, except for the split
        /// tunneling websites written to their cache below; values only reach the config when the
        /// user saves. Fields are read from the parsed JSON through dynamic access, so a missing or
        /// wrongly typed member throws at run time and ends up in the catch at the bottom.
        /// </summary>
        public ICommand ImportSettingsFromFile => new RelayCommand(() =>
                                                                   {
                                                                       try
                                                                       {
                                                                           using var ofd = new OpenFileDialog
                                                                                           {
                                                                                               Multiselect = false,
                                                                                               Filter = Localization.Settings + " (*.json)|*.json|" + Localization.AllFiles + @" (*.*)|*.*"
                                                                                           };
                                                                           if (ofd.ShowDialog() != DialogResult.OK)
                                                                           {
                                                                               return;
                                                                           }

                                                                           var filePath = ofd.FileNames.FirstOrDefault();
                                                                           if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                                                                           {
                                                                               return;
                                                                           }

                                                                           var filePayload = File.ReadAllText(filePath);
                                                                           // A quick plain-text check: the file is rejected
                                                                           // only when neither "VPNType" nor "KillSwitch"
                                                                           // appears anywhere in it, and the match is
                                                                           // case-sensitive.
                                                                           if (!filePayload.Contains("VPNType") && !filePayload.Contains("KillSwitch"))
                                                                           {
                                                                               Executers.ExecuteInUiThreadSync(() =>
                                                                                                               {
                                                                                                                   var wndSettings = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                                                                                                                   if (wndSettings is {IsActive: true})
                                                                                                                   {
                                                                                                                       _windowHelper.Message(Localization.ErrorSettingsImportMessage, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, wndSettings);
                                                                                                                   }
                                                                                                               });
                                                                               return;
                                                                           }

                                                                           if (!string.IsNullOrEmpty(filePayload))
                                                                           {
                                                                               var jsonSettings = new JsonSerializerSettings
                                                                                              {
                                                                                                  NullValueHandling = NullValueHandling.Ignore,
                                                                                                  Formatting = Formatting.Indented,
                                                                                                  ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                                                                              };
                                                                               // Without a target type Newtonsoft returns a JSON
                                                                               // token tree, which is then read by member name
                                                                               // through dynamic. Ignoring reference loops and
                                                                               // nulls and setting indented formatting make no
                                                                               // difference to this parse.
                                                                               newConfig = JsonConvert.DeserializeObject(filePayload, jsonSettings);
                                                                               if (newConfig == null)
                                                                               {
                                                                                   return;
                                                                               }

                                                                               // The algorithm field is set before
                                                                               // BestLocationAutomatically because that setter
                                                                               // rebuilds the radio flags from the stored
                                                                               // algorithm.
                                                                               _bestLocationAlgorithm = ConvertObjectToEnum<BestLocationAlgorithm>(newConfig.BestLocationAlgorithm);
                                                                               BestLocationAutomatically = newConfig.BestLocationAutomaticallyLogic;

                                                                               ApplicationAutoStart = newConfig.ApplicationAutoStart;
                                                                               AutoUpdate = newConfig.AutoUpdate;

                                                                               CrashReports = newConfig.CrashReports;
                                                                               SilentMode = newConfig.SilentMode;
                                                                               ApplicationAutoConnect = newConfig.ApplicationAutoConnect;
                                                                               // ConvertObjectToEnum parses with Enum.Parse, which
                                                                               // accepts a member name or numeric text, so "Random"
                                                                               // and the text of its numeric value both yield
                                                                               // AutoConnectType.Random; an unknown name throws and
                                                                               // aborts the import.
                                                                               SetAutoConnectType(ConvertObjectToEnum<AutoConnectType>(newConfig.AutoConnectType.ToString()));
                                                                               SetGuiWindowStyle(ConvertObjectToEnum<GuiWindowStyle>(newConfig.GuiWindowStyle.ToString()));

                                                                               // Unchecks every language and checks the one whose
                                                                               // CountryKey equals the imported AppLanguage text;
                                                                               // if none matches, none is checked and
                                                                               // CurrentLanguage falls back to
                                                                               // LanguageItem.DefaultEnglish.
                                                                               foreach (var lang in AppLanguages.Languages)
                                                                               {
                                                                                   lang.IsChecked = false;
                                                                                   if (lang.CountryKey == newConfig.AppLanguage.ToString())
                                                                                   {
                                                                                       lang.IsChecked = true;
                                                                                   }
                                                                               }

                                                                               SetVpnType(ConvertObjectToEnum<VPNType>(newConfig.VPNType));
                                                                               // Scramble is assigned before the port because its
                                                                               // setter overwrites the port; the imported port then
                                                                               // replaces that default. The protocol setter turns
                                                                               // anything other than "TCP" into "UDP".
                                                                               OpenVPNScramble = newConfig.OpenVPNScramble;
                                                                               OpenVPNPort = newConfig.OpenVPNPort;
                                                                               OpenVpnProtocol = newConfig.OpenVPNProtocol;

                                                                               IsSplitTunnelingEnabled = newConfig.IsSplitTunnelingEnabled;
                                                                               // A missing or empty mode becomes the enum default,
                                                                               // and any mode other than Bypass shows as tunnel
                                                                               // mode.
                                                                               var tunnelMode = ConvertObjectToEnum<SplitTunnelingMode>(newConfig.TunnelMode);
                                                                               IsBypassMode = tunnelMode == SplitTunnelingMode.Bypass;
                                                                               IsTunnelMode = !IsBypassMode;

                                                                               // The nested settings are turned back into text and
                                                                               // parsed again; a JSON token's ToString gives its
                                                                               // JSON, so both a nested object and a JSON string
                                                                               // can be read the same way.
                                                                               var splitTunnelingSettings = JsonConvert.DeserializeObject(newConfig.SplitTunnelingSettings.ToString());
                                                                               // Import Smart Route apps
                                                                               SelectedSmartRouteApps.Clear();
                                                                               // Each element is converted to string by the dynamic
                                                                               // foreach; every path becomes a new
                                                                               // ApplicationListItem.
                                                                               foreach (string app in splitTunnelingSettings.UserSelectedApps)
                                                                               {
                                                                                   SelectedSmartRouteApps.Add(new ApplicationListItem(app));
                                                                               }

                                                                               // ToObject turns the JSON arrays into typed lists so
                                                                               // LINQ Except can be used on them below.
                                                                               List<string> userSelectedWebsites = splitTunnelingSettings.UserSelectedWebsites.ToObject<List<string>>();
                                                                               List<string> userWebsites = splitTunnelingSettings.UserWebsites.ToObject<List<string>>();
                                                                               // Import Smart Route websites
                                                                               SelectedWebsites.Clear();
                                                                               foreach (string website in userSelectedWebsites)
                                                                               {
                                                                                   SelectedWebsites.Add(new WebsiteListItem(website, true));
                                                                               }

                                                                               // The websites are written into the split tunneling
                                                                               // cache here rather than on save. Unselected sites
                                                                               // go in first, then selected ones; Except also drops
                                                                               // duplicates. For example userWebsites [a, b, c]
                                                                               // with selected [b] gives AddSite(a, false),
                                                                               // AddSite(c, false), AddSite(b, true).
                                                                               _splitTunnelingSettings.Execute(settings =>
                                                                                                               {
                                                                                                                   settings.UserWebsites.Clear();
                                                                                                                   foreach (string website in userWebsites.Except(userSelectedWebsites))
                                                                                                                   {
                                                                                                                       settings.AddSite(website, false);
                                                                                                                   }

                                                                                                                   foreach (string website in userSelectedWebsites)
                                                                                                                   {
                                                                                                                       settings.AddSite(website, true);
                                                                                                                   }
                                                                                                               });

                                                                               // The website chooser list is rebuilt in the same
                                                                               // order so the chooser shows the imported sites when
                                                                               // opened next.
                                                                               _chooseWebsiteModel.CheckedWebsites.Clear();
                                                                               foreach (string website in userWebsites.Except(userSelectedWebsites))
                                                                               {
                                                                                   _chooseWebsiteModel.CheckedWebsites.Add(new WebsiteListItem(website, false));
                                                                               }

                                                                               foreach (string website in userSelectedWebsites)
                                                                               {
                                                                                   _chooseWebsiteModel.CheckedWebsites.Add(new WebsiteListItem(website, true));
                                                                               }

                                                                               // End import Smart Route websites

                                                                               KillSwitchAllowLocal = newConfig.KillSwitchAllowLocal;
                                                                               // The all-apps scope is set as the complement of the
                                                                               // per-app flag, so exactly one scope is chosen after
                                                                               // import.
                                                                               IsAllowChooseKillSwitch = newConfig.KillSwitch;
                                                                               IsKillSwitchPerApps = newConfig.KillSwitchPerApps;
                                                                               IsKillSwitchAll = !IsKillSwitchPerApps;

                                                                               if (!IsKillSwitchAll && !IsKillSwitchPerApps)
                                                                               {
                                                                                   IsKillSwitchAll = true;
                                                                                   IsAllowChooseKillSwitch = false;
                                                                               }

                                                                               // Kill switch apps come from the nested settings the
                                                                               // same way as the smart route apps: turned back into
                                                                               // JSON text, parsed, then read by member name.
                                                                               var killSwitchSettings = JsonConvert.DeserializeObject(newConfig.KillSwitchSettings.ToString());

                                                                               // Import Kill Switch apps
                                                                               SelectedKillSwitchApps.Clear();
                                                                               foreach (string app in killSwitchSettings.UserSelectedApps)
                                                                               {
                                                                                   SelectedKillSwitchApps.Add(new ApplicationListItem(app));
                                                                               }
                                                                           }
                                                                           // Reached only when the import runs to the end; the
                                                                           // early returns for a cancelled dialog, a missing
                                                                           // file, a failed check or a null parse skip it.
                                                                           _logger.Trace("The import was successful.");
                                                                       }
                                                                       catch (Exception ex)
                                                                       {
                                                                           // Values assigned before the failure stay in the
                                                                           // form. The warning dialog is shown only while the
                                                                           // settings window is active.
                                                                           _logger.Warn(ex);
                                                                           Executers.ExecuteInUiThreadSync(() =>
                                                                                                           {
                                                                                                               var wndSettings = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                                                                                                               if (wndSettings is {IsActive: true})
                                                                                                               {
                                                                                                                   _windowHelper.Message(Localization.ErrorSettingsImportMessage, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Warning, wndSettings);
                                                                                                               }
                                                                                                           });
                                                                       }
                                                                   });

        /// <summary>
        /// Starts the driver helper from the application folder with the "create" argument and
        /// blocks the calling thread until it exits; Process.Start may return null, hence the
        /// conditional call. Win32Exception, which Process.Start raises when the program cannot be
        /// started, is logged as a warning; anything else is logged as an error.
        /// </summary>
        public ICommand InstallTAPAdapterCommand => new RelayCommand<object>(_ =>
                                                                             {
                                                                                 try
                                                                                 {
                                                                                     var process = Process.Start(Path.Combine(AboutApp.ExeFolder, "WinClient.VPN.OpenVpnDrivers.exe"), "create");
                                                                                     process?.WaitForExit();
                                                                                 }
                                                                                 catch (Win32Exception e)
                                                                                 {
                                                                                     _logger.Warn(e);
                                                                                 }
                                                                                 catch (Exception e)
                                                                                 {
                                                                                     _logger.Error(e);
                                                                                 }
                                                                             });

        /// <summary>
        /// Any open reset window is closed before a new topmost one is shown. ShowDialog blocks
        /// until that window is closed, so the Activate call after it only runs once the dialog is
        /// gone.
        /// </summary>
        public ICommand ResetIkevCommand => new RelayCommand<object>(_ =>
                                                                     {
                                                                         try
                                                                         {
                                                                             Executers.ExecuteInUiThreadSync(() =>
                                                                                                             {
                                                                                                                 var ikevwindow = Application.Current.Windows.OfType<ResetIkevWindow>().FirstOrDefault();
                                                                                                                 ikevwindow?.Close();
                                                                                                                 var resetIkevWindow = new ResetIkevWindow
                                                                                                                                       {
                                                                                                                                           Topmost = true,
                                                                                                                                           WindowState = WindowState.Normal
                                                                                                                                       };
                                                                                                                 resetIkevWindow.ShowDialog();
                                                                                                                 resetIkevWindow.Activate();
                                                                                                             });
                                                                         }
                                                                         catch (Exception e)
                                                                         {
                                                                             _logger.Error(e);
                                                                         }
                                                                     });

        /// <summary>
        /// Whichever language is checked first wins; with none checked, the default English item is
        /// used.
        /// </summary>
        public LanguageItem CurrentLanguage => AppLanguages.Languages.FirstOrDefault(l => l.IsChecked) ?? LanguageItem.DefaultEnglish;

        public ICommand SaveSettingsCommand => new RelayCommand(SaveSettingsExecute);

        public ICommand CancelSettingsCommand => new RelayCommand(CancelSettingsExecute);

        public ICommand LogoutCommand => new RelayCommand(AskLogoutWindowShow);

        /// <summary>
        /// The CurrentLanguage notification makes the collapsed selector show the language that was
        /// just checked.
        /// </summary>
        public ICommand HideLanguagesCommand => new RelayCommand(() =>
                                                                 {
                                                                     ShowLanguages = false;
                                                                     OnPropertyChanged(nameof(CurrentLanguage));
                                                                 });

        public ICommand ShowLanguagesCommand => new RelayCommand(() =>
                                                                 {
                                                                     ShowLanguages = true;
                                                                 });

        /// <summary>
        /// The viewer is made visible even when starting the refresh throws; such an error is
        /// logged as a warning.
        /// </summary>
        public ICommand ViewAppDataCommand => new RelayCommand(() =>
                                                               {
                                                                   try
                                                                   {
                                                                       RefreshDataExecute();
                                                                   }
                                                                   catch (Exception exception)
                                                                   {
                                                                       _logger.Warn(exception);
                                                                   }

                                                                   AppDataVisible = true;
                                                               });

        public ICommand HideAppDataCommand => new RelayCommand(() =>
                                                               {
                                                                   AppDataVisible = false;
                                                               });

        /// <summary>
        /// Null, or a value whose text is empty, yields default(T), the enum's zero value.
        /// Otherwise Enum.Parse is case-sensitive and accepts member names or numeric text; for
        /// example "Bypass" gives SplitTunnelingMode.Bypass, while an unknown name throws
        /// ArgumentException.
        /// </summary>
        private T ConvertObjectToEnum<T>(object value) where T : Enum
        {
            if (value == null)
            {
                return default;
            }

            var str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return default;
            }

            return (T) Enum.Parse(typeof(T), str);
        }

        /// <summary>
        /// Goes through the public setters so the group helper keeps exactly one option set; when
        /// the target option is already true its setter returns early and the group stays as it is.
        /// Unlisted values fall back to the recommended country.
        /// </summary>
        private void SetAutoConnectType(AutoConnectType autoConnectType)
        {
            switch (autoConnectType)
            {
                case AutoConnectType.Recommended:
                    AutoConnectTypeRecommendedCountry = true;
                    break;
                case AutoConnectType.Last:
                    AutoConnectTypeConnectToLastSelected = true;
                    break;
                case AutoConnectType.Random:
                    AutoConnectTypeRandom = true;
                    break;
                case AutoConnectType.Favorites:
                    AutoConnectTypeRandomFromFavorites = true;
                    break;
                default:
                    AutoConnectTypeRecommendedCountry = true;
                    break;
            }
        }

        /// <summary>
        /// Same pattern for window style; unlisted values fall back to tray.
        /// </summary>
        private void SetGuiWindowStyle(GuiWindowStyle guiWindowStyle)
        {
            switch (guiWindowStyle)
            {
                case GuiWindowStyle.Tray:
                    WindowStyleTrayApp = true;
                    break;
                case GuiWindowStyle.Center:
                    WindowStyleCenterScreen = true;
                    break;
                default:
                    WindowStyleTrayApp = true;
                    break;
            }
        }

        /// <summary>
        /// Unlisted values, VPNType.Automatic among them, select the automatic option.
        /// </summary>
        private void SetVpnType(VPNType vpnType)
        {
            switch (vpnType)
            {
                case VPNType.IKEv2:
                    TypeIKEv2 = true;
                    break;
                case VPNType.OpenVPN:
                    TypeOpenVPN = true;
                    break;
                case VPNType.Wireguard:
                    TypeWireguard = true;
                    break;
                default:
                    TypeAutomatic = true;
                    break;
            }
        }

        /// <summary>
        /// Deletes every file under the application data folder and its subfolders; folders are
        /// kept. Each delete has its own try so one locked file does not stop the rest. The file
        /// enumeration is lazy, so errors while walking the folders reach the outer catch. The
        /// viewer is refreshed afterwards.
        /// </summary>
        private void ClearAppDataExecute()
        {
            try
            {
                var files = Directory.EnumerateFiles(ApplicationDataManager.AppDataFolder, "*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e);
                    }
                }

                RefreshDataExecute();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Writes the form back to _config and decides what changed, reading each old config value
        /// before overwriting it. Kill switch, split tunneling, best location and protocol changes
        /// are gathered into flags that travel with SettingsSavedMessage, and a protocol message is
        /// sent only when a reconnect is needed. On any exception the closing messages are not
        /// sent, so the window stays open, but config values already written stay written.
        /// </summary>
        private void SaveSettingsExecute()
        {
            try
            {
                // FavoriteCities comes only from an imported file; it is copied when the import
                // had a non-empty value that differs from the config.
                if (newConfig != null && !string.IsNullOrEmpty(newConfig.FavoriteCities?.ToString()) && _config.FavoriteCities != newConfig.FavoriteCities.ToString())
                {
                    _config.FavoriteCities = newConfig.FavoriteCities.ToString();
                }

                // A failing autostart change shows a warning but does not stop the rest of the
                // save.
                try
                {
                    _config.ApplicationAutoStart = ApplicationAutoStart.GetValueOrDefault();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    var message = string.Format(Localization.ErrorAddingAppIntoStartup, AboutApp.AppName);
                    _windowHelper.Message(message, Localization.Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Worked out before the two assignments below, while the config still holds the
                // old values.
                bool recomputeBestLocation = _config.BestLocationAlgorithm != _bestLocationAlgorithm ||
                                             _config.BestLocationAutomaticallyLogic != BestLocationAutomatically;
                _config.BestLocationAlgorithm = _bestLocationAlgorithm;
                _config.BestLocationAutomaticallyLogic = BestLocationAutomatically;

                _config.ApplicationAutoConnect = ApplicationAutoConnect.GetValueOrDefault();
                _config.AutoUpdate = AutoUpdate;
                _config.SilentMode = SilentMode;
                // Silent mode stops the periodic update check and leaving it restarts it, on every
                // save whether or not the flag changed.
                if (_config.SilentMode)
                {
                    _serviceUpdate.StopPeriodicCheckUpdate();
                }
                else
                {
                    _serviceUpdate.RunPeriodicCheckUpdate();
                }

                var oldKillSwitch = _config.KillSwitch;
                var oldKillSwitchPerApps = _config.KillSwitchPerApps;
                var oldKillSwitchAllowLocal = _config.KillSwitchAllowLocal;

                // The kill switch counts as on only when the master toggle is set and a scope is
                // chosen.
                _config.KillSwitch = IsAllowChooseKillSwitch && (IsKillSwitchAll || IsKillSwitchPerApps);
                _config.KillSwitchPerApps = IsKillSwitchPerApps;
                // Allowing local traffic is kept only with the all-apps scope; otherwise it is
                // cleared in the form too, so it reads false next time.
                if (!IsKillSwitchAll)
                {
                    KillSwitchAllowLocal = false;
                }

                _config.KillSwitchAllowLocal = KillSwitchAllowLocal.GetValueOrDefault();

                var isKillSwitchChanged = oldKillSwitch != _config.KillSwitch;
                isKillSwitchChanged |= oldKillSwitchPerApps != _config.KillSwitchPerApps;
                isKillSwitchChanged |= oldKillSwitchAllowLocal != _config.KillSwitchAllowLocal;

                // The cache is compared before it is replaced: a different count, or a cached path
                // not found case-insensitively among the selected apps, marks a change. For
                // example cache [A, B] against selection [a, C] has equal counts, but B is
                // missing, so the kill switch counts as changed.
                _killSwitchSettings.Execute(settings =>
                                            {
                                                isKillSwitchChanged |= settings.UserSelectedApps.Count != SelectedKillSwitchApps.Count;
                                                isKillSwitchChanged |= !settings.UserSelectedApps.All(a => SelectedKillSwitchApps.Any(sa => string.Equals(sa.FilePath, a, StringComparison.OrdinalIgnoreCase)));

                                                settings.UserSelectedApps.Clear();
                                                foreach (var app in SelectedKillSwitchApps)
                                                {
                                                    settings.AddPath(app.FilePath);
                                                }
                                            });

                // A reconnect is needed only when OpenVPN is selected and its protocol, scramble
                // flag or port differs from the stored value; the comparison runs before the new
                // values are written.
                var isReconnectNeeded = TypeOpenVPN && (_config.OpenVPNProtocol != OpenVpnProtocol
                                                        || _config.OpenVPNScramble != OpenVPNScramble
                                                        || _config.OpenVPNPort != OpenVPNPort);
                _config.OpenVPNProtocol = OpenVpnProtocol;
                _config.OpenVPNScramble = OpenVPNScramble;
                _config.OpenVPNPort = OpenVPNPort;

                // The old VPN type is captured here because the config is only updated further
                // down.
                var vpnTypeBeforeChange = _config.VPNType;
                var isSplitTunnelingChanged = _config.IsSplitTunnelingEnabled != IsSplitTunnelingEnabled;
                if (isSplitTunnelingChanged)
                {
                    // The event value is the stored TunnelMode, read before the new mode is
                    // written, as its integer plus one in invariant text; a mode whose underlying
                    // value is 0 is sent as "1".
                    var payload = JsonConvert.SerializeObject(new
                    {
                        value = ((int) _config.TunnelMode + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                    _snowplowService.TrackApplication("SmartRouteTrackEvent", IsSplitTunnelingEnabled ? "on" : "off", payload);
                }

                _config.IsSplitTunnelingEnabled = IsSplitTunnelingEnabled;


                var tunnelMode = IsBypassMode ? SplitTunnelingMode.Bypass : SplitTunnelingMode.Tunnel;
                // A changed bypass or tunnel mode also counts as a split tunneling change.
                isSplitTunnelingChanged = isSplitTunnelingChanged || tunnelMode != _config.TunnelMode;
                _config.TunnelMode = tunnelMode;

                // Same compare-then-replace as for kill switch apps; pending edits in the website
                // chooser also count as a split tunneling change.
                _splitTunnelingSettings.Execute(settings =>
                                                {
                                                    isSplitTunnelingChanged |= settings.UserSelectedApps.Count != SelectedSmartRouteApps.Count;
                                                    isSplitTunnelingChanged |= !settings.UserSelectedApps.All(a => SelectedSmartRouteApps.Any(sa => string.Equals(sa.FilePath, a, StringComparison.OrdinalIgnoreCase)));

                                                    settings.UserSelectedApps.Clear();
                                                    foreach (var app in SelectedSmartRouteApps)
                                                    {
                                                        settings.AddPath(app.FilePath);
                                                    }

                                                    isSplitTunnelingChanged |= _chooseWebsiteModel.HasChanges;
                                                });
                // The website chooser persists its own list after its HasChanges flag has been
                // read above.
                _chooseWebsiteModel.SaveSettings();

                // The first set flag wins in the order OpenVPN, IKEv2, WireGuard; with none set
                // the type is Automatic.
                if (TypeOpenVPN)
                {
                    _config.VPNType = VPNType.OpenVPN;
                }
                else if (TypeIKEv2)
                {
                    _config.VPNType = VPNType.IKEv2;
                }
                else if (TypeWireguard)
                {
                    _config.VPNType = VPNType.Wireguard;
                }
                else
                {
                    _config.VPNType = VPNType.Automatic;
                }

                var isVpnTypeChanged = _config.VPNType != vpnTypeBeforeChange;

                // Each set flag overwrites the previous one, and the group keeps only one set;
                // when none is set the stored auto-connect type stays as it was.
                if (AutoConnectTypeRecommendedCountry)
                {
                    _config.AutoConnectType = AutoConnectType.Recommended;
                }

                if (AutoConnectTypeConnectToLastSelected)
                {
                    _config.AutoConnectType = AutoConnectType.Last;
                }

                if (AutoConnectTypeRandom)
                {
                    _config.AutoConnectType = AutoConnectType.Random;
                }

                if (AutoConnectTypeRandomFromFavorites)
                {
                    _config.AutoConnectType = AutoConnectType.Favorites;
                }

                if (WindowStyleTrayApp)
                {
                    _config.GuiWindowStyle = GuiWindowStyle.Tray;
                }

                if (WindowStyleCenterScreen)
                {
                    _config.GuiWindowStyle = GuiWindowStyle.Center;
                }

                // When crash reports are on, the config flag is set before the analytics call
                // below; the final value, true or false, is written after that call.
                if (CrashReports.GetValueOrDefault())
                {
                    _config.CrashReports = true;
                }

                AppLanguages.Save();
                // Reads back from the config, so the event describes the values just saved.
                SendSaveSettingsTrackEvent();

                _config.CrashReports = CrashReports.GetValueOrDefault();
                // Close the settings window first, then report what changed, then request a
                // reconnect if the protocol settings moved, and finally show the main window.
                WeakReferenceMessenger.Default.Send<CloseSettingsWindowMessage>();
                WeakReferenceMessenger.Default.Send(new SettingsSavedMessage
                                                    {
                                                        IsSplitTunnelingChanged = isSplitTunnelingChanged,
                                                        IsKillSwitchChanged = isKillSwitchChanged,
                                                        RecomputeBestLocation = recomputeBestLocation
                                                    });

                if (isReconnectNeeded || isVpnTypeChanged)
                {
                    WeakReferenceMessenger.Default.Send<ChangedProtocolSettingsMessage>();
                }

                WeakReferenceMessenger.Default.Send<ShowMainWindowMessage>();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _snowplowService.TrackApplication("SaveSettingsTrackEvent", "failure", "");
            }
        }

        /// <summary>
        /// Builds the analytics payload from the saved config. The auto-connect type is empty when
        /// auto-connect is off, and "recommended", "last" or "random" for those three types. Enum
        /// values are sent in upper case, for example OpenVPN as "OPENVPN". The crash flag comes
        /// from the form's nullable value rather than the config. Errors are only logged.
        /// </summary>
        private void SendSaveSettingsTrackEvent()
        {
            try
            {
                if (_config == null)
                {
                    return;
                }

                var autoConnectType = "recommended";
                if (!_config.ApplicationAutoConnect)
                {
                    autoConnectType = "";
                }
                else if (_config.AutoConnectType == AutoConnectType.Recommended)
                {
                    autoConnectType = "recommended";
                }
                else if (_config.AutoConnectType == AutoConnectType.Last)
                {
                    autoConnectType = "last";
                }
                else if (_config.AutoConnectType == AutoConnectType.Random)
                {
                    autoConnectType = "random";
                }

                var payload = JsonConvert.SerializeObject(new
                {
                    killSwitchEnabled = _config.KillSwitch,
                    splitTunnelingEnabled = _config.IsSplitTunnelingEnabled,
                    splitTunnelingMode = _config.TunnelMode.ToString().ToUpperInvariant(),
                    autoLaunch = _config.ApplicationAutoStart,
                    autoConnect = _config.ApplicationAutoConnect,
                    autoConnectType,
                    protocol = _config.VPNType.ToString().ToUpperInvariant(),
                    trayIcon = _config.GuiWindowStyle == GuiWindowStyle.Tray,
                    reportCrash = CrashReports
                });

                _snowplowService.TrackApplication("SaveSettingsTrackEvent", "success", payload);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Only the language list is reverted here; other edits remain in the view model until the
        /// next OpenSettingsWindowMessage reloads them from the config.
        /// </summary>
        private void CancelSettingsExecute()
        {
            try
            {
                AppLanguages.Update();
                WeakReferenceMessenger.Default.Send<CloseSettingsWindowMessage>();
                WeakReferenceMessenger.Default.Send<ShowMainWindowMessage>();
                _snowplowService.TrackApplication("SaveSettingsTrackEvent", "canceled", "");
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _snowplowService.TrackApplication("SaveSettingsTrackEvent", "failure", "");
            }
        }

        /// <summary>
        /// Copies the config and caches into the form each time the window opens. newConfig is
        /// cleared first so a favorites list from an earlier, unsaved import is not saved later.
        /// Errors are logged and rethrown to the sender of the message.
        /// </summary>
        private void UpdateCurrentSettingsBinding()
        {
            try
            {
                if (_config == null)
                {
                    return;
                }

                newConfig = null;
                ApplicationAutoStart = _config.ApplicationAutoStart;
                ApplicationAutoConnect = _config.ApplicationAutoConnect;

                // The algorithm field is set before the flags helper so later toggles of automatic
                // mode restore it.
                _bestLocationAlgorithm = _config.BestLocationAlgorithm;
                UpdateBestLocationAlgorithmFlags(_config.BestLocationAutomaticallyLogic, _config.BestLocationAlgorithm);

                KillSwitchAllowLocal = _config.KillSwitchAllowLocal;
                IsAllowChooseKillSwitch = _config.KillSwitch;
                IsKillSwitchPerApps = _config.KillSwitchPerApps;
                IsKillSwitchAll = !_config.KillSwitchPerApps;

                // Both scopes can only be false here when the complement above did not take
                // effect; the fallback then shows the all-apps scope with the master toggle off.
                if (!IsKillSwitchAll && !IsKillSwitchPerApps)
                {
                    IsKillSwitchAll = true;
                    IsAllowChooseKillSwitch = false;
                }

                // Cache contents are read inside Execute callbacks; the bound list is rebuilt from
                // the stored paths.
                _killSwitchSettings.Execute(settings =>
                                            {
                                                SelectedKillSwitchApps.Clear();
                                                foreach (var app in settings.UserSelectedApps)
                                                {
                                                    SelectedKillSwitchApps.Add(new ApplicationListItem(app));
                                                }
                                            });

                AutoUpdate = _config.AutoUpdate;
                SilentMode = _config.SilentMode;
                CrashReports = _config.CrashReports;

                ShowLanguages = false;
                AppLanguages.Update();

                SetAutoConnectType(_config.AutoConnectType);

                SetGuiWindowStyle(_config.GuiWindowStyle);

                // Missing OpenVPN values fall back to UDP and port 1194. Scramble is applied before
                // the port, since its setter overwrites the port (3074 when on, 1194 when off).
                OpenVpnProtocol = _config.OpenVPNProtocol ?? "UDP";
                OpenVPNScramble = _config.OpenVPNScramble;
                OpenVPNPort = _config.OpenVPNPort ?? "1194";

                IsSplitTunnelingEnabled = _config.IsSplitTunnelingEnabled;
                IsBypassMode = _config.TunnelMode == SplitTunnelingMode.Bypass;
                IsTunnelMode = _config.TunnelMode == SplitTunnelingMode.Tunnel;

                // Cleared so that the next save only counts website edits made in this session.
                _chooseWebsiteModel.HasChanges = false;
                _splitTunnelingSettings.Execute(settings =>
                                                {
                                                    SelectedSmartRouteApps.Clear();
                                                    foreach (var app in settings.UserSelectedApps)
                                                    {
                                                        SelectedSmartRouteApps.Add(new ApplicationListItem(app));
                                                    }

                                                    // Clear raises Reset rather than Remove, so
                                                    // rebuilding this list does not push anything to the
                                                    // website chooser.
                                                    SelectedWebsites.Clear();
                                                    foreach (var website in settings.UserSelectedWebsites)
                                                    {
                                                        SelectedWebsites.Add(new WebsiteListItem(website, true));
                                                    }
                                                });

                SetVpnType(_config.VPNType);
                Login = _config.Username;
                // An empty address is stored as null rather than an empty string.
                Email = !string.IsNullOrEmpty(_customerInfo.Email) ? _customerInfo.Email : null;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Saves the given text as AppName plus " data.txt" in a folder picked by the user,
        /// replacing any earlier file of that name, then opens Explorer with the file selected.
        /// Errors are logged, and a warning appears only while the settings window is active.
        /// </summary>
        private void ExportDataExecute(string text)
        {
            using (var fsd = new FolderBrowserDialog())
            {
                try
                {
                    fsd.SelectedPath = string.Empty;

                    if (fsd.ShowDialog() == DialogResult.OK)
                    {
                        if (string.IsNullOrEmpty(fsd.SelectedPath))
                        {
                            return;
                        }

                        var fullPath = Path.Combine(fsd.SelectedPath, AboutApp.AppName + " data.txt");
                        if (!Directory.Exists(fsd.SelectedPath))
                        {
                            Directory.CreateDirectory(fsd.SelectedPath);
                        }

                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                        }

                        File.WriteAllText(fullPath, text);
                        Process.Start("explorer.exe", "/select,\"" + fullPath + "\"");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    Executers.ExecuteInUiThreadSync(() =>
                                                    {
                                                        var wnd = Application.Current.Windows.OfType<SettingsWindow>()
                                                            .FirstOrDefault();
                                                        if (wnd?.IsActive == true)
                                                        {
                                                            _windowHelper.Message(Localization.ErrorExportApplicationData, Localization.Warning, MessageBoxButton.OK,
                                                                                  MessageBoxImage.Warning, wnd);
                                                        }
                                                    });
                }
            }
        }

        /// <summary>
        /// Any open exit or logout windows are closed first; ToList takes a snapshot because
        /// closing a window changes Application.Current.Windows. A new logout window is then shown,
        /// created with the text "SettingsWindow".
        /// </summary>
        private void AskLogoutWindowShow()
        {
            Application.Current.Windows.OfType<ExitWindow>().ToList().ForEach(w => { w?.Close(); });

            Application.Current.Windows.OfType<LogoutWindow>().ToList().ForEach(w => { w?.Close(); });

            new LogoutWindow("SettingsWindow").Show();
        }
    }
}

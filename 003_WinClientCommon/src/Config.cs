/*
 * Stores the user's settings as text values through an IRegistryService and reads them back with
 * parsing and defaults. String properties return the stored text or null. Bool and enum properties
 * parse the stored text and fall back to their default when it is missing or unreadable.
 * ApplicationAutoStart does not use the service; it reads and writes the current user's Windows
 * Run key directly. Export reads most settings into one indented JSON object, leaving out
 * credentials and endpoints.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;

namespace WinClient.Common
{
    /// <summary>
    /// The user's settings, kept as text values in the application's registry key (see
    /// <see cref="RegistryService"/>), so ApplicationDataManager reads CrashReports from the same place.
    /// </summary>
    public class Config : IConfig
    {
        /// <summary>
        /// Values under this current-user key are started by Windows when the user logs on.
        /// </summary>
        private const string AutoStartKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Used by Export when no split tunnelling settings are stored, so the JSON always holds an
        /// object with empty lists.
        /// </summary>
        private const string EmptySplitTunnelingSettings = "{\"UserSelectedApps\":[],\"UserSelectedWebsites\":[],\"UserWebsites\":[]}";

        /// <summary>
        /// The Export fallback for missing kill switch settings.
        /// </summary>
        private const string EmptyKillSwitchSettings = "{\"UserSelectedApps\":[]}";

        /// <summary>
        /// No cache: every property get or set reads or writes through this service.
        /// </summary>
        private readonly IRegistryService _registry = new RegistryService();

        public string AccessToken { get => Get(nameof(AccessToken)); set => Set(nameof(AccessToken), value); }
        public string Login { get => Get(nameof(Login)); set => Set(nameof(Login), value); }
        public string Username { get => Get(nameof(Username)); set => Set(nameof(Username), value); }
        public string Password { get => Get(nameof(Password)); set => Set(nameof(Password), value); }
        /// <summary>
        /// bool.TryParse ignores case, so "true" and "True" are both read; text such as "yes" gives
        /// the default, here false.
        /// </summary>
        public bool UseUnsecuredConnection { get => Get(nameof(UseUnsecuredConnection), false); set => Set(nameof(UseUnsecuredConnection), value); }
        public string PreviousUsedEndpoint { get => Get(nameof(PreviousUsedEndpoint)); set => Set(nameof(PreviousUsedEndpoint), value); }
        public string PreviousUsedCheckEndpoint { get => Get(nameof(PreviousUsedCheckEndpoint)); set => Set(nameof(PreviousUsedCheckEndpoint), value); }
        public string AppLanguage { get => Get(nameof(AppLanguage)); set => Set(nameof(AppLanguage), value); }
        public bool ApplicationAutoConnect { get => Get(nameof(ApplicationAutoConnect), false); set => Set(nameof(ApplicationAutoConnect), value); }
        /// <summary>
        /// Enum.TryParse accepts a name or a number, so stored "1" reads as Last; text it cannot
        /// parse gives the constant default.
        /// </summary>
        public AutoConnectType AutoConnectType { get => Get(nameof(AutoConnectType), Constants.DEFAULTAUTOCONNECT); set => Set(nameof(AutoConnectType), value); }
        public bool AutoUpdate { get => Get(nameof(AutoUpdate), true); set => Set(nameof(AutoUpdate), value); }
        public bool SilentMode { get => Get(nameof(SilentMode), false); set => Set(nameof(SilentMode), value); }
        public bool CrashReports { get => Get(nameof(CrashReports), true); set => Set(nameof(CrashReports), value); }
        public bool BestLocationAutomaticallyLogic { get => Get(nameof(BestLocationAutomaticallyLogic), true); set => Set(nameof(BestLocationAutomaticallyLogic), value); }
        public string LastSelectedCity { get => Get(nameof(LastSelectedCity)); set => Set(nameof(LastSelectedCity), value); }
        public string FavoriteCities { get => Get(nameof(FavoriteCities)); set => Set(nameof(FavoriteCities), value); }
        public GuiWindowStyle GuiWindowStyle { get => Get(nameof(GuiWindowStyle), GuiWindowStyle.Tray); set => Set(nameof(GuiWindowStyle), value); }
        public VPNType VPNType { get => Get(nameof(VPNType), Constants.DEFAULTVPNPROTOCOL); set => Set(nameof(VPNType), value); }
        /// <summary>
        /// The default applies only when the value is missing, not when it is empty; setting null
        /// removes the value and restores the default.
        /// </summary>
        public string OpenVPNPort { get => Get(nameof(OpenVPNPort)) ?? "1194"; set => Set(nameof(OpenVPNPort), value); }
        public string OpenVPNProtocol { get => Get(nameof(OpenVPNProtocol)) ?? "UDP"; set => Set(nameof(OpenVPNProtocol), value); }
        public bool OpenVPNScramble { get => Get(nameof(OpenVPNScramble), false); set => Set(nameof(OpenVPNScramble), value); }
        public bool AllowDco { get => Get(nameof(AllowDco), false); set => Set(nameof(AllowDco), value); }
        public bool KillSwitch { get => Get(nameof(KillSwitch), false); set => Set(nameof(KillSwitch), value); }
        public bool KillSwitchAllowLocal { get => Get(nameof(KillSwitchAllowLocal), false); set => Set(nameof(KillSwitchAllowLocal), value); }
        public bool KillSwitchPerApps { get => Get(nameof(KillSwitchPerApps), false); set => Set(nameof(KillSwitchPerApps), value); }
        public bool IsSplitTunnelingEnabled { get => Get(nameof(IsSplitTunnelingEnabled), false); set => Set(nameof(IsSplitTunnelingEnabled), value); }
        public SplitTunnelingMode TunnelMode { get => Get(nameof(TunnelMode), SplitTunnelingMode.Disabled); set => Set(nameof(TunnelMode), value); }
        /// <summary>
        /// Raw JSON text, or null when it was never set.
        /// </summary>
        public string SplitTunnelingSettings { get => Get(nameof(SplitTunnelingSettings)); set => Set(nameof(SplitTunnelingSettings), value); }
        public string KillSwitchSettings { get => Get(nameof(KillSwitchSettings)); set => Set(nameof(KillSwitchSettings), value); }

        /// <summary>
        /// Unset means the user never chose; the caller then falls back to the default algorithm.
        /// </summary>
        public BestLocationAlgorithm? BestLocationAlgorithm
        {
            // A missing value passes null to Enum.TryParse, which fails, so the result is null.
            get => Enum.TryParse(Get(nameof(BestLocationAlgorithm)), out BestLocationAlgorithm value) ? value : null;
            set => Set(nameof(BestLocationAlgorithm), value?.ToString());
        }

        /// <summary>
        /// Registered as the user's Run entry, started with the Autostart switch. Setting it can throw
        /// when the Run key cannot be written.
        /// </summary>
        public bool ApplicationAutoStart
        {
            get
            {
                // OpenSubKey opens the key read-only and returns null when it is absent, in which
                // case auto-start reports false.
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartKey);
                return key?.GetValue(Constants.PRODUCTNAME) != null;
            }
            set
            {
                // CreateSubKey opens the key for writing, creating it if needed.
                using var key = Registry.CurrentUser.CreateSubKey(AutoStartKey);
                if (value)
                    key.SetValue(Constants.PRODUCTNAME, $"\"{Assembly.GetEntryAssembly()?.Location}\" /Autostart");
                else
                    key.DeleteValue(Constants.PRODUCTNAME, false);
            }
        }

        /// <summary>
        /// Each null removes the stored value; Login stays.
        /// </summary>
        public void ClearAuthorizationData()
        {
            AccessToken = null;
            Password = null;
            Username = null;
        }

        /// <summary>
        /// Each property read here is a separate registry read, and enums are written by name.
        /// </summary>
        public string Export()
        {
            var settings = new JObject
            {
                [nameof(VPNType)] = VPNType.ToString(),
                [nameof(KillSwitch)] = KillSwitch,
                [nameof(KillSwitchAllowLocal)] = KillSwitchAllowLocal,
                [nameof(KillSwitchPerApps)] = KillSwitchPerApps,
                [nameof(BestLocationAlgorithm)] = BestLocationAlgorithm?.ToString(),
                [nameof(BestLocationAutomaticallyLogic)] = BestLocationAutomaticallyLogic,
                [nameof(ApplicationAutoStart)] = ApplicationAutoStart,
                [nameof(AutoUpdate)] = AutoUpdate,
                [nameof(CrashReports)] = CrashReports,
                [nameof(SilentMode)] = SilentMode,
                [nameof(ApplicationAutoConnect)] = ApplicationAutoConnect,
                [nameof(AutoConnectType)] = AutoConnectType.ToString(),
                [nameof(GuiWindowStyle)] = GuiWindowStyle.ToString(),
                [nameof(AppLanguage)] = AppLanguage,
                [nameof(OpenVPNScramble)] = OpenVPNScramble,
                [nameof(OpenVPNPort)] = OpenVPNPort,
                [nameof(OpenVPNProtocol)] = OpenVPNProtocol,
                [nameof(IsSplitTunnelingEnabled)] = IsSplitTunnelingEnabled,
                [nameof(TunnelMode)] = TunnelMode.ToString(),
                [nameof(FavoriteCities)] = FavoriteCities,
                [nameof(SplitTunnelingSettings)] = SplitTunnelingSettings ?? EmptySplitTunnelingSettings,
                [nameof(KillSwitchSettings)] = KillSwitchSettings ?? EmptyKillSwitchSettings
            };
            return settings.ToString(Formatting.Indented);
        }

        private string Get(string name)
        {
            // Null when the value is missing.
            return _registry.GetValue(name)?.ToString();
        }

        private bool Get(string name, bool defaultValue)
        {
            return bool.TryParse(Get(name), out var value) ? value : defaultValue;
        }

        private T Get<T>(string name, T defaultValue) where T : struct, Enum
        {
            return Enum.TryParse(Get(name), out T value) ? value : defaultValue;
        }

        /// <summary>
        /// Values are kept as text (a bool as "True"/"False"); null removes the value.
        /// </summary>
        private void Set(string name, object value)
        {
            _registry.SetValue(name, value?.ToString());
        }
    }
}

using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;

namespace WinClient.Common.Interfaces
{
    /// <summary>
    /// The user's settings and sign-in data, kept between runs.
    /// </summary>
    public interface IConfig
    {
        string AccessToken { get; set; }
        string Login { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        bool UseUnsecuredConnection { get; set; }
        string PreviousUsedEndpoint { get; set; }
        string PreviousUsedCheckEndpoint { get; set; }
        string AppLanguage { get; set; }
        bool ApplicationAutoStart { get; set; }
        bool ApplicationAutoConnect { get; set; }
        AutoConnectType AutoConnectType { get; set; }
        bool AutoUpdate { get; set; }
        bool SilentMode { get; set; }
        bool CrashReports { get; set; }
        BestLocationAlgorithm? BestLocationAlgorithm { get; set; }
        bool BestLocationAutomaticallyLogic { get; set; }
        string LastSelectedCity { get; set; }
        string FavoriteCities { get; set; }
        GuiWindowStyle GuiWindowStyle { get; set; }
        VPNType VPNType { get; set; }
        string OpenVPNPort { get; set; }
        string OpenVPNProtocol { get; set; }
        bool OpenVPNScramble { get; set; }
        bool AllowDco { get; set; }
        bool KillSwitch { get; set; }
        bool KillSwitchAllowLocal { get; set; }
        bool KillSwitchPerApps { get; set; }
        bool IsSplitTunnelingEnabled { get; set; }
        SplitTunnelingMode TunnelMode { get; set; }

        /// <summary>
        /// JSON of the split tunnelling lists (UserSelectedApps, UserSelectedWebsites, UserWebsites).
        /// </summary>
        string SplitTunnelingSettings { get; set; }

        /// <summary>
        /// JSON of the kill switch list (UserSelectedApps).
        /// </summary>
        string KillSwitchSettings { get; set; }

        /// <summary>
        /// Forgets the token, the password and the VPN username; the login stays.
        /// </summary>
        void ClearAuthorizationData();

        /// <summary>
        /// The settings as JSON, in the form the settings import reads.
        /// </summary>
        string Export();
    }
}

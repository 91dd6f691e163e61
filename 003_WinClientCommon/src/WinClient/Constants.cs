using System.Collections.Generic;
using WinClient.Common.Enums;

namespace WinClient
{
    #pragma warning disable CS1591
    /// <summary>
    /// Fixed product settings. CS1591 is suppressed because these public members have no XML docs.
    /// </summary>
    public static class Constants
    {
        public const string COMPANYNAME = "Torneria";

        public const string PRODUCTNAME = "TorneriaVPN";

        public const string AppName = PRODUCTNAME;

#if DEBUG
        public const bool TestBuild = true;
#else
        public const bool TestBuild = false;
#endif

        public const string DNS1 = "198.18.0.1";

        public const string DNS2 = "198.18.0.2";

        public const string SITEPRODUCT = "https://vendor.example/";

        public const string SITECONTACTUS = "https://support.vendor.example/home/";

        public const string SITEPRIVACYPOLICY = "https://vendor.example/privacy-policy/";

        public const string SITETERMSOFSERVICE = "https://vendor.example/terms-of-service/";

        public const string SITELITEMODEINFO = "https://blog.vendor.example/lite-mode-for-free-vpn-users/";

        public const string SITEDNSSETUP = "https://support.vendor.example/kb/section/112/";

        public const string SITEFORGOTPASSWORD = "https://app.vendor.example/forgot-password";

        public const string SENTRYDSN = "<SENTRY_DSN>";

        /// <summary>
        /// A new array is built on each read, so callers cannot change the shared list of mirrors.
        /// </summary>
        public static IEnumerable<string> CLIENTAPIMIRRORS
        {
            get
            {
                return new[]
                {
                    "mirror-a.example:15748",
                    "mirror-b.example:7491",
                    "mirror-c.example:35486",
                    "mirror-d.example:47654",
                    "mirror-e.example:14358",
                    "client-api.vendor-live.example:59142",
                    "client-api.vendor-info.example:24865",
                };
            }
        }

        public static IEnumerable<string> CONTROLTOWERMIRRORS
        {
            get
            {
                return new[]
                {
                    "check.console.vendor.example",
                    "check.console.mirror-f.example",
                };
            }
        }

        public const string SERENITY_CHANNEL_NAME_ENCRYPTION_CYPHER_KEY = "<CHANNEL_ENCRYPTION_KEY>";

        public const string SERENITY_CHANNEL_NAME_ENCRYPTION_VECTOR = "<CHANNEL_ENCRYPTION_IV>";

        public const string SITECHECK = "check.vendor.example";

        public const string SNOWPLOW = "https://snowman.vendor-io.example";

        public const string UPDATEAPPCASTLINK = "https://vendor.example/apps/win/arm/appcast.xml";

        public const string FAYELINK = "https://serenity.vendor-io.example/faye";

        public const string SERVER = "server.example";

        public const string SITESIGNUPTOPREMIUM = "https://signup.vendor.example/cart?utm_campaign=signup&utm_content=premium&utm_medium=app&utm_source=button";

        public const string APIKEY = "<API_KEY>";

        public const VPNType DEFAULTVPNPROTOCOL = VPNType.Automatic;

        /// <summary>
        /// Order sets the priority, from first to last. This is one static mutable list shared by
        /// every caller.
        /// </summary>
        public static readonly List<string> DEFAULTVPNPROTOCOLSPRIORITY = new List<string>()
        { "OPENVPN", "IKEV2", "WIREGUARD" };

        public const AutoConnectType DEFAULTAUTOCONNECT = AutoConnectType.RecommendedCountry;
        /// <summary>
        /// The default start port and the WireGuard port use the same number, 31121.
        /// </summary>
        public const int DEFAULT_START_PORT = 31121;
        public const int DEFAULTWIREGUARDPORT = 31121;
    }
    #pragma warning restore CS1591
}

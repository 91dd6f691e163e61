using WinClient.Common.Enums;

namespace WinClient.SplitTunneling.Data
{
    /// <summary>
    /// What split tunnelling applies: the listed apps and websites take the route the mode gives.
    /// </summary>
    public class SplitTunnelSettings
    {
        public SplitTunnelSettings(string[] appPaths, string[] websites, SplitTunnelingMode tunnelMode, ConnectionEvent connectionEvent)
        {
            AppPaths = appPaths;
            Websites = websites;
            TunnelMode = tunnelMode;
            ConnectionEvent = connectionEvent;
        }

        public string[] AppPaths { get; }

        public string[] Websites { get; }

        public SplitTunnelingMode TunnelMode { get; }

        public ConnectionEvent ConnectionEvent { get; }

        /// <summary>
        /// Local IPv4 address the redirected connections are bound to, set by SplitTunnelingManager.Up.
        /// </summary>
        public string InternetInterface { get; set; }
    }

    /// <summary>
    /// Provider-context data read by the split-tunnelling callout driver.
    /// </summary>
    public struct ST_CALLOUT_DATA
    {
        /// <summary>
        /// Bind address in network byte order.
        /// </summary>
        public uint BestGateway;
    }
}

/*
 * Keeps the per-app kill switch list as JSON in the config's KillSwitchSettings. AddPath uses the
 * same duplicate rule as split tunnelling.
 */
using System.Collections.Generic;
using WinClient.Common.Interfaces;

namespace WinClient.Models.Caches
{
    public class KillSwitchCache : ConfigCache<KillSwitchProxy>
    {
        /// <summary>
        /// The config is read on every load and written on every save, so the cache holds no copy
        /// of its own.
        /// </summary>
        public KillSwitchCache(IConfig config)
            : base(() => config.KillSwitchSettings, value => config.KillSwitchSettings = value)
        {
        }
    }

    /// <summary>
    /// The apps the per-app kill switch blocks.
    /// </summary>
    public class KillSwitchProxy
    {
        public List<string> UserSelectedApps { get; set; } = new List<string>();

        public void AddPath(string path)
        {
            SplitTunnelingProxy.AddOnce(UserSelectedApps, path);
        }
    }
}

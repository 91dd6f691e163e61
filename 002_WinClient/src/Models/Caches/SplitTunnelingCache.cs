/*
 * Keeps the Smart Route app and website lists as JSON in the config's SplitTunnelingSettings,
 * changed through Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinClient.Common.Interfaces;

namespace WinClient.Models.Caches
{
    public class SplitTunnelingCache : ConfigCache<SplitTunnelingProxy>
    {
        public SplitTunnelingCache(IConfig config)
            : base(() => config.SplitTunnelingSettings, value => config.SplitTunnelingSettings = value)
        {
        }
    }

    /// <summary>
    /// The Smart Route lists: the chosen apps, every website entered and the ticked ones.
    /// </summary>
    public class SplitTunnelingProxy
    {
        public List<string> UserSelectedApps { get; set; } = new List<string>();
        public List<string> UserSelectedWebsites { get; set; } = new List<string>();
        public List<string> UserWebsites { get; set; } = new List<string>();

        public void AddPath(string path)
        {
            AddOnce(UserSelectedApps, path);
        }

        public void AddSite(string address, bool isSelected)
        {
            // Every site goes into UserWebsites, and a selected site also goes into
            // UserSelectedWebsites, so the selected list stays a subset of all sites.
            AddOnce(UserWebsites, address);
            if (isSelected)
            {
                AddOnce(UserSelectedWebsites, address);
            }
        }

        /// <summary>
        /// The app list is left untouched.
        /// </summary>
        public void ClearWebsites()
        {
            UserWebsites.Clear();
            UserSelectedWebsites.Clear();
        }

        /// <summary>
        /// Skips null, empty and case-insensitive duplicates, so "App.exe" is not added after
        /// "app.exe". KillSwitchProxy also uses this.
        /// </summary>
        internal static void AddOnce(List<string> list, string value)
        {
            if (!string.IsNullOrEmpty(value) && !list.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(value);
            }
        }
    }
}

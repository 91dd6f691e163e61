/*
 * Stores favorite servers as a JSON set of (city, premium flag) pairs in the config string
 * FavoriteCities. Each public call holds one static lock, deserializes the whole set, then queries
 * or changes it. Add and Remove write the set back only when it actually changed. Set membership
 * relies on FavoriteCity's Equals and GetHashCode. SetValueToServersList uses the same set to mark
 * each server's IsFavorite flag in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Newtonsoft.Json;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Interfaces;

namespace WinClient.Services.ServersList
{
    public class FavoriteCitiesService : IFavoriteCitiesService
    {
        private readonly IConfig _config;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance of this service serializes its read-modify-write of the one
        /// config value. Without it, two concurrent Adds could each read the old set, and the
        /// second write would drop the first one's city.
        /// </summary>
        protected static readonly object SyncObject = new object();

        public FavoriteCitiesService(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns an empty set when the stored JSON is null, fails to parse, or deserializes to
        /// null. A corrupt value therefore counts as having no favorites, and the next successful
        /// Add overwrites it.
        /// </summary>
        private HashSet<FavoriteCity> GetFromConfig()
        {
            var result = new HashSet<FavoriteCity>();
            try
            {
                return JsonConvert.DeserializeObject<HashSet<FavoriteCity>>(_config.FavoriteCities) ?? result;
            }
            catch
            {
                return result;
            }
        }

        public void Add(string city, bool isPremium)
        {
            lock (SyncObject)
            {
                try
                {
                    var favoriteCities = GetFromConfig();
                    // The same city counts as a separate favorite when flagged premium and when
                    // not, because IsPremium is part of the key.
                    var newFavoriteCity = new FavoriteCity() { City = city, IsPremium = isPremium };

                    // HashSet.Add returns false for a duplicate, so adding an existing favorite
                    // leaves the config untouched.
                    if (favoriteCities.Add(newFavoriteCity))
                    {
                        _config.FavoriteCities = JsonConvert.SerializeObject(favoriteCities);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e);
                }
            }
        }

        public void Remove(string city, bool isPremium)
        {
            lock (SyncObject)
            {
                try
                {
                    var favoriteCities = GetFromConfig();
                    var newFavoriteCity = new FavoriteCity() { City = city, IsPremium = isPremium };

                    // Returns false when the pair is absent, so removing something that is not a
                    // favorite causes no config write.
                    if (favoriteCities.Remove(newFavoriteCity))
                    {
                        _config.FavoriteCities = JsonConvert.SerializeObject(favoriteCities);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e);
                }
            }
        }

        public bool IsFavorite(string city, bool isPremium)
        {
            lock (SyncObject)
            {
                try
                {
                    // An empty city or an empty stored string returns false without deserializing.
                    // This path does not go through GetFromConfig, so any parse error is logged
                    // here before false is returned.
                    if (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(_config.FavoriteCities))
                    {
                        var favoriteCities = JsonConvert.DeserializeObject<HashSet<FavoriteCity>>(_config.FavoriteCities);
                        var favoriteCity = new FavoriteCity() { City = city, IsPremium = isPremium };
                        return favoriteCities.Contains(favoriteCity);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e);
                }

                return false;
            }
        }

        /// <summary>
        /// Changes the IsFavorite flag of the passed server objects and returns the same list
        /// instance. If an exception is thrown partway through, it is logged, servers already
        /// visited keep their new flag, and the list is still returned.
        /// </summary>
        public List<VpnServer> SetValueToServersList(List<VpnServer> vpnServers)
        {
            lock (SyncObject)
            {
                try
                {
                    var favoriteCities = GetFromConfig();
                    foreach (var vpnServer in vpnServers)
                    {
                        vpnServer.IsFavorite = favoriteCities.Contains(new FavoriteCity() { City = vpnServer.City, IsPremium = vpnServer.IsPremium });
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e);
                }

                return vpnServers;
            }
        }

    }
}

/*
 * Adds, removes and checks favourite cities keyed by name and premium flag, and applies them to a
 * list of servers.
 */
using System.Collections.Generic;
using WinClient.Common.Entities;

namespace WinClient.Services.ServersList
{
    public interface IFavoriteCitiesService
    {
        void Add(string city, bool isPremium);
        void Remove(string city, bool isPremium);
        bool IsFavorite(string city, bool isPremium);
        List<VpnServer> SetValueToServersList(List<VpnServer> vpnServers);
    }
}

/*
 * Fetches the VPN server list from the backend, shapes it for the current customer type, and later
 * chooses which server to connect to after a load. Get keeps the last list it built in _servers so
 * that round-trip times carry over between reloads. It also passes the new list through the
 * favorites service to set IsFavorite. SelectingServerAfterLoad takes a list from Get, narrows it
 * to the servers the customer may use, and falls back to the best-location server. It may block on
 * a warning dialog shown on the UI thread. With the FullServers command-line switch, Get skips the
 * per-type split and returns labelled copies of every valid server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Enums;
using WinClient.Common.Interfaces;
using WinClient.Extensions;
using WinClient.Resources;
using WinClient.Services.TrayApp;
using WinClient.ThreadExecuters;
using WinClient.Messages;
using CommunityToolkit.Mvvm.Messaging;
using System.Globalization;
using Customer = WinClient.Common.Entities.Customer;

namespace WinClient.Services.ServersList
{
    public class ServiceServersList : IServiceServersList
    {
        private readonly IConfig _config;
        private readonly IBackendService _backendService;
        private readonly ICommandLine _commandLine;
        private readonly IFavoriteCitiesService _favoriteCitiesService;
        private readonly IWindowHelper _windowHelper;
        /// <summary>
        /// The previous result of Get, read only to copy RoundtripTime by server Name into the next
        /// list. It holds the same objects that Get returned.
        /// </summary>
        private List<VpnServer> _servers = new();
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public ServiceServersList(IConfig config, IBackendSynchronousRequestsService backendService, ICommandLine commandLine,
            IFavoriteCitiesService favoriteCitiesService, IWindowHelper windowHelper)
        {
            _config = config;
            _backendService = backendService;
            _commandLine = commandLine;
            _favoriteCitiesService = favoriteCitiesService;
            _windowHelper = windowHelper;
        }

        /// <summary>
        /// Returns null, not an empty list, when the backend still has nothing after the retries in
        /// GetFromBackend.
        /// </summary>
        public async Task<List<VpnServer>> Get(Customer.CustomerType currentUserType)
        {
            var vpnServers = await GetFromBackend().ConfigureAwait(false);

            if (vpnServers == null || vpnServers.Count == 0)
                return null;

            var serversList = new List<VpnServer>();

            // Full mode keeps every valid server whatever its type. Servers are grouped by
            // Country, with countries in the order they first appear, and sorted by City within
            // each country.
            if (_commandLine.FullServers)
            {
                vpnServers.Where(server => server != null
                                           && !string.IsNullOrEmpty(server.CountryCode)
                                           && !string.IsNullOrEmpty(server.City)
                                           && !string.IsNullOrEmpty(server.Name)
                                           && !string.IsNullOrEmpty(server.Country)
                                           && !string.IsNullOrEmpty(server.IpAddress)
                                           && server.Country != "Unknown country"
                                           && IPAddress.TryParse(server.IpAddress, out _)
                                           && server.Groups?.Any() == true
                ).GroupBy(server => server.Country)
                    .SelectMany(grp => grp.OrderBy(server => server.City)).ToList()
                    .ForEach(server =>
                    {
                        // The label lists the type flags in fixed order. For example, a server
                        // that is both freemium and premium, with City "Oslo" and Name "no-01",
                        // becomes "Oslo, FP, no-01" in both City and CityLocalized.
                        var currentLabel = string.Empty;

                        if (server.IsFreemium)
                        {
                            currentLabel += "F";
                        }
                        if (server.IsPremium)
                        {
                            currentLabel += "P";
                        }
                        if (server.IsOverquota)
                        {
                            currentLabel += "O";
                        }

                        // The label is written to a copy so the backend's shared object keeps its
                        // real city.
                        var labeled = Copy(server);
                        labeled.City = labeled.CityLocalized = $"{server.City}, {currentLabel}, {server.Name}";

                        serversList.Add(labeled);
                    });
            }
            else
            {
                // Overquota copies get one trailing space on CountryCode and freemium copies get
                // two. This makes their country codes differ from the premium entries, which are
                // added unchanged.
                if (currentUserType == Customer.CustomerType.Overquota)
                {
                    Filter(vpnServers.Where((s) => s.IsOverquota == true)).ForEach(server =>
                    {
                        var overquota = Copy(server);
                        overquota.CountryCode += " ";
                        serversList.Add(overquota);
                    });
                }

                if (currentUserType == Customer.CustomerType.Freemium)
                {
                    Filter(vpnServers.Where((s) => s.IsFreemium == true)).ForEach(server =>
                    {
                        var freemium = Copy(server);
                        freemium.CountryCode += "  ";
                        serversList.Add(freemium);
                    });
                }

                // Premium servers are appended for every customer type, after any overquota or
                // freemium copies. They are the backend's own objects, not copies, so the
                // RoundtripTime and IsFavorite writes below land on those objects. A server
                // flagged both freemium and premium appears twice for a freemium user.
                Filter(vpnServers.Where((s) => s.IsPremium == true)).ForEach(server =>
                {
                    serversList.Add(server);
                });
            }

            // Latency is measured only outside the tunnel, so a reload keeps each server's earlier
            // figure until it is measured again.
            serversList.ForEach(server => server.RoundtripTime =
                _servers.Find(s => s.Name == server.Name)?.RoundtripTime ?? server.RoundtripTime);
            // Stored before favorites are applied, so the round-trip history is kept even if that
            // step fails. Because favorites are set in place, _servers also ends up with the
            // flags.
            _servers = serversList;

            try
            {
                return _favoriteCitiesService.SetValueToServersList(serversList);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return serversList;
            }
        }

        /// <summary>
        /// Starts from bestLocationServer and overrides it in the first branch that applies, in
        /// order: overquota customer, auto-connect on initial load, no selection and no remembered
        /// city, the remembered best-location marker, the remembered city, then the current city.
        /// An exception is logged, and whatever value was chosen before it is returned. The result
        /// can be null when bestLocationServer is null.
        /// </summary>
        public VpnServer SelectingServerAfterLoad(
            bool isInitialLoading,
            Customer.CustomerType currentCustomerType,
            List<VpnServer> vpnServers,
            VpnServer bestLocationServer,
            VpnServer currentSelectedServer)
        {
            var serverForConnect = bestLocationServer;
            // All lookups below use this narrowed list, not vpnServers.
            var serversList = vpnServers.ServersUserCanConnect(currentCustomerType);

            try
            {
                // Overquota customers always get the best location, even with auto-connect
                // enabled.
                if (currentCustomerType == Customer.CustomerType.Overquota)
                {
                    serverForConnect = bestLocationServer;
                }
                else if (_config.ApplicationAutoConnect && isInitialLoading)
                {
                    // Auto-connect preferences are applied only on the initial load. Later loads
                    // go to the selection-keeping branches below.
                    switch (_config.AutoConnectType)
                    {
                        case AutoConnectType.BestLocation:
                            // Without a usable best location, the warning is shown but
                            // serverForConnect still holds bestLocationServer, which may be null
                            // or unnamed.
                            if (bestLocationServer != null && !string.IsNullOrEmpty(bestLocationServer.Name))
                            {
                                serverForConnect = bestLocationServer;
                            }
                            else
                            {
                                ShowMessage(Localization.BestLocationServerNotCalculated);
                            }
                            break;
                        case AutoConnectType.PreviouslySelectedServer:
                            // An empty remembered city skips the lookup with no message. Otherwise
                            // the first server whose City matches exactly is used.
                            if (!string.IsNullOrEmpty(_config.LastSelectedCity))
                            {
                                var newServer = serversList?
                                        .Find((server) => server != null
                                        && !string.IsNullOrEmpty(server.City)
                                        && !string.IsNullOrEmpty(server.Name)
                                        && !string.IsNullOrEmpty(server.IpAddress)
                                        && server.City == _config.LastSelectedCity);
                                if (newServer != null)
                                {
                                    serverForConnect = newServer;
                                }
                                else
                                {
                                    ShowMessage(Localization.PrevioslySelectedServerNotAvailable);
                                }
                            }
                            break;
                        case AutoConnectType.RandomServer:
                            if (serversList != null && serversList.Any())
                            {
                                // Picks a uniform index over the whole allowed list. With 10
                                // servers, Next(10) returns 0 to 9.
                                var random = new Random();
                                var randomIndex = random.Next(serversList.Count);
                                var newServer = serversList[randomIndex];
                                if (newServer != null)
                                {
                                    serverForConnect = newServer;
                                }
                                else
                                {
                                    ShowMessage(Localization.RandomServerNotAvailable);
                                }
                            }
                            else
                            {
                                ShowMessage(Localization.RandomServerNotAvailable);
                            }
                            break;
                        case AutoConnectType.FavoriteServer:
                            if (serversList != null && serversList.Any())
                            {
                                // When there are no favorites, the code falls back to the best
                                // location silently, and the break leaves the switch without a
                                // message.
                                var favoritesArray = serversList.Where((s) => s.IsFavorite).ToArray();
                                if (!favoritesArray.Any())
                                {
                                    serverForConnect = bestLocationServer;
                                    break;
                                }
                                var random = new Random();
                                var randomIndex = random.Next(favoritesArray.Length);
                                var newServer = favoritesArray[randomIndex];
                                serverForConnect = newServer;
                            }
                            else
                            {
                                ShowMessage(Localization.RandomServerNotAvailable);
                            }
                            break;
                        default:
                            _logger.Warn($"Unknown option in AutoConnectType {_config.AutoConnectType}");
                            break;
                    }
                }
                else if (currentSelectedServer == null && string.IsNullOrEmpty(_config.LastSelectedCity))
                {
                    serverForConnect = bestLocationServer;
                }
                else if (!string.IsNullOrEmpty(_config.LastSelectedCity) && _config.LastSelectedCity == "BestLocationServer")
                {
                    // The remembered city holds the literal "BestLocationServer" when the best
                    // location was the last choice.
                    serverForConnect = bestLocationServer;
                }
                else if (currentSelectedServer == null && !string.IsNullOrEmpty(_config.LastSelectedCity) && serversList != null && serversList.Any(server => !string.IsNullOrEmpty(server?.City) && server.City == _config.LastSelectedCity))
                {
                    // Restores the remembered city only when nothing is selected now and that city
                    // is in the allowed list.
                    serverForConnect = serversList.Find((server) => server.City == _config.LastSelectedCity);
                }
                else if (currentSelectedServer != null && !string.IsNullOrEmpty(currentSelectedServer.City) && serversList != null && serversList.Any(server => !string.IsNullOrEmpty(server?.City) && server.City == currentSelectedServer.City))
                {
                    // Keeps the current city if it is still allowed, but returns the first server
                    // in that city, which may not be the currently selected server object.
                    serverForConnect = serversList
                        ?.Find((server) => server.City == currentSelectedServer.City);
                }
                else if (currentSelectedServer != null && !string.IsNullOrEmpty(currentSelectedServer.City))
                {
                    if (serversList == null || !serversList.Any(server => !string.IsNullOrEmpty(server?.City) && server.City == currentSelectedServer.City))
                    {
                        // The city name is inserted into the localized template with the invariant
                        // culture.
                        var message = string.Format(CultureInfo.InvariantCulture,
                            Localization.PreviouslySelectedCityCurrentlyNotAvailablePleaseSelectDifferentLocation,
                            currentSelectedServer.City);

                        ShowMessage(message);

                        serverForConnect = bestLocationServer;

                        _logger.Warn("City is no longer available. Please pick another location.");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            // When no branch matches, for example nothing is selected and the remembered city is
            // missing from the list, the best location is returned without a message.
            return serverForConnect;
        }

        /// <summary>
        /// Makes up to four requests. A null first result is retried at once. If the result is
        /// still null or empty, the method waits 500 ms and tries once more, again retrying
        /// immediately on null. An empty list is retried only after the delay, because ??= reacts
        /// only to null.
        /// </summary>
        private async Task<List<VpnServer>> GetFromBackend()
        {
            List<VpnServer> result;
            var backendServers = await _backendService.Servers();
            backendServers ??= await _backendService.Servers();

            result = backendServers;
            if (result == null || result.Count == 0)
            {
                await Task.Delay(500);
                backendServers = await _backendService.Servers();
                backendServers ??= await _backendService.Servers();

                result = backendServers;
            }

            return result;
        }

        /// <summary>
        /// The backend hands out the same server objects until its startup cache ends, so the
        /// entries relabelled for a list are copies.
        /// </summary>
        private static VpnServer Copy(VpnServer server) => new(server.City, server.Country, server.CountryCode,
            new List<string>(server.Groups), server.RoundtripTime, server.IpAddress, server.Latitude, server.Longitude,
            server.Name, server.PointOfPresent, server.CityLocalized, server.CountryLocalized, server.Capacity, server.ScrambleWord);

        /// <summary>
        /// Drops null entries, entries with an empty country code, city, name, country or IP
        /// address, the "Unknown country" placeholder, addresses that IPAddress.TryParse rejects,
        /// and servers with no groups. A null input gives null.
        /// </summary>
        private static List<VpnServer> Filter(IEnumerable<VpnServer> forFilter)
        {
            return forFilter?
                .Where(server => server != null
                                 && !string.IsNullOrEmpty(server.CountryCode)
                                 && !string.IsNullOrEmpty(server.City)
                                 && !string.IsNullOrEmpty(server.Name)
                                 && !string.IsNullOrEmpty(server.Country)
                                 && !string.IsNullOrEmpty(server.IpAddress)
                                 && server.Country != "Unknown country"
                                 && IPAddress.TryParse(server.IpAddress, out _)
                                 && server.Groups?.Any() == true
                ).ToList();
        }

        /// <summary>
        /// Runs the dialog synchronously on the UI thread, so the calling thread waits until the
        /// user closes it. An OK result then sends ShowMainWindowMessage so the main window can be
        /// shown behind the warning.
        /// </summary>
        private void ShowMessage(string message, MessageBoxImage image = MessageBoxImage.Warning)
        {
            Executers.ExecuteInUiThreadSync(() =>
            {
                var res = _windowHelper.Message(
                    message: message,
                    caption: Localization.Warning,
                    buttons: MessageBoxButton.OK,
                    image: image);
                if (res == MessageBoxResult.OK)
                {
                    WeakReferenceMessenger.Default.Send<ShowMainWindowMessage>();
                }
            });
        }
    }
}

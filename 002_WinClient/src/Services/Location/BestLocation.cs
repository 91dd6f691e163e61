/*
 * Chooses a VPN server to present as the best location for the customer's tier. A country, and
 * optionally a city, preferred in the customer info comes first, taking the lowest-latency match.
 * Otherwise an algorithm is chosen: the backend's when automatic logic is on, or the user's
 * configured one. That algorithm then selects by ping latency, by geographic distance, or by the
 * last selected city. Ping and Geo results are new copies made by GenerateBestLocationServer with
 * the roundtrip lowered by one. Any exception is logged, and Calculate then returns null.
 */
using GeoCoordinatePortable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Interfaces;
using WinClient.Providers;

namespace WinClient.Services.Location;

public class BestLocation : IBestLocation
{
    private readonly CustomerInfoProvider _customerInfoProvider;
    private readonly IGeoData _geoData;
    private readonly IConfig _config;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public BestLocation(CustomerInfoProvider customerInfoProvider, IGeoData geoData, IConfig config)
    {
        _customerInfoProvider = customerInfoProvider;
        _geoData = geoData;
        _config = config;
    }

    public async Task<VpnServer> Calculate(ICollection<VpnServer> servers, CustomerType currentCustomerType)
    {
        try
        {
            // Trimmed values are compared case-insensitively, so a preference of " de" matches a
            // server whose CountryCode is "DE".
            var bestCountry = _customerInfoProvider.BestCountry?.Trim();
            var bestCity = _customerInfoProvider.BestCity?.Trim();

            VpnServer? preferredServer = null;

            if (!string.IsNullOrEmpty(bestCountry))
            {
                var matched = servers.Where(s => string.Equals(s.CountryCode?.Trim(), bestCountry, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matched.Length > 0)
                {
                    if (string.IsNullOrEmpty(bestCity))
                    {
                        preferredServer = ByPingLatency(matched, currentCustomerType);
                    }
                    else
                    {
                        var byCity = matched.Where(s => string.Equals(s.City?.Trim(), bestCity, StringComparison.OrdinalIgnoreCase)).ToArray();
                        // If no server in the country matches the city, the whole country is used
                        // instead. ByPingLatency can still return null, for instance when no
                        // matching server of the customer's tier has a positive roundtrip;
                        // Calculate then falls through to the algorithm path.
                        preferredServer = byCity.Length > 0 ? ByPingLatency(byCity, currentCustomerType) : ByPingLatency(matched, currentCustomerType);
                    }
                }
            }

            if (preferredServer is not null)
            {
                return preferredServer;
            }

            BestLocationAlgorithm? currentAlgorithm;
            // With automatic logic on, the backend's algorithm from the customer info is used.
            // Otherwise the user's configured choice is used.
            if (_config.BestLocationAutomaticallyLogic)
            {
                currentAlgorithm = _customerInfoProvider.GetBestLocationAlgorithm();
                return CalculateByAlgorithm(currentAlgorithm);
            }

            currentAlgorithm = _config.BestLocationAlgorithm;
            return CalculateByAlgorithm(currentAlgorithm);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }

        return null;

        // Local function that works on the full servers collection and tier captured from
        // Calculate. It ignores the country and city preference.
        VpnServer CalculateByAlgorithm(BestLocationAlgorithm? currentAlgorithm)
        {
            if (!currentAlgorithm.HasValue)
            {
                _logger.Warn($"Current BL algorithm is NULL, default [{BestLocationAlgorithm.Geo}]. " +
                               $"Automatic [{_config.BestLocationAutomaticallyLogic}] " +
                               $"User: [{_config.BestLocationAlgorithm}] " +
                               $"Backend: [{_customerInfoProvider.GetBestLocationAlgorithm()}] ");
            }

            // A null algorithm becomes the enum's default value, which the warning above reports
            // as Geo.
            var algorithm = currentAlgorithm.GetValueOrDefault();

            // Geo needs the client's IP geolocation, so without it the choice falls back to Ping.
            if (algorithm == BestLocationAlgorithm.Geo && _geoData.ClientIpGeo is null)
            {
                _logger.Warn("[BL] Geo cannot be calculated because IpGeo is NULL");
                algorithm = BestLocationAlgorithm.Ping;
            }

            switch (algorithm)
            {
                case BestLocationAlgorithm.Ping:
                    return ByPingLatency(servers, currentCustomerType);

                // Handles Geo and any other value except Ping and NearestAvailableCity.
                default:
                    var currentIpGeo = _geoData.ClientIpGeo;
                    return ByGeo(servers, currentIpGeo, currentCustomerType);

                case BestLocationAlgorithm.NearestAvailableCity:

                    var lastSelectedCity = _config.LastSelectedCity;

                    // The literal "BestLocationServer" counts as no city selected, so it goes
                    // straight to the first-server fallback.
                    if (!string.IsNullOrEmpty(lastSelectedCity) && lastSelectedCity != "BestLocationServer")
                    {
                        // City is compared exactly, case and spaces included, unlike the trimmed
                        // case-insensitive country and city preference above.
                        var serversWithSelectedCity = servers.Where(server => 
                                server != null
                                && !string.IsNullOrEmpty(server.City)
                                && !string.IsNullOrEmpty(server.Name)
                                && !string.IsNullOrEmpty(server.IpAddress)
                                && server.City == _config.LastSelectedCity)
                                .ToArray();

                        if(serversWithSelectedCity.Any() && ByPingLatency(serversWithSelectedCity, currentCustomerType) is { } byCity)
                        {
                            return byCity;
                        }
                    }

                    // This fallback is the first server in the collection as given. It is not
                    // filtered by tier and not copied.
                    return servers.FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// Filters servers to the customer's tier, keeps only those with RoundtripTime above zero, and
    /// takes the smallest. For example, paid servers with roundtrips 0, 45 and 30 yield the 30
    /// server, returned as a copy with 29. Unknown customer types use premium servers, like Paid.
    /// It returns null when nothing qualifies or an exception is caught.
    /// </summary>
    internal VpnServer ByPingLatency(ICollection<VpnServer> servers, CustomerType currentCustomerType)
    {
        if (servers == null)
        {
            _logger.Warn("Servers null. Cancel operation");
            return null;
        }

        _logger.Info($"Start calculate best location. Servers: {servers.Count}, client type: {currentCustomerType}");

        VpnServer bestLocationServer = null;
        try
        {
            var serverByLatency = currentCustomerType switch
            {
                CustomerType.Free => servers
                    .Where(s => s.IsFreemium && s.RoundtripTime > 0)
                    .OrderBy(s => s.RoundtripTime)
                    .FirstOrDefault(),
                CustomerType.Paid => servers
                    .Where(s => s.IsPremium && s.RoundtripTime > 0)
                    .OrderBy(s => s.RoundtripTime)
                    .FirstOrDefault(),
                CustomerType.Overquota => servers
                    .Where(s => s.IsOverquota && s.RoundtripTime > 0)
                    .OrderBy(s => s.RoundtripTime).FirstOrDefault(),
                _ => servers
                    .Where(s => s.IsPremium && s.RoundtripTime > 0)
                    .OrderBy(s => s.RoundtripTime)
                    .FirstOrDefault()
            };

            if (serverByLatency is not null)
            {
                bestLocationServer = GenerateBestLocationServer(serverByLatency);
                _logger.Trace($"Finally best location is {bestLocationServer.Name} in {bestLocationServer.City} (latency {bestLocationServer.RoundtripTime})");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }

        return bestLocationServer;
    }

    internal VpnServer ByGeo(ICollection<VpnServer> servers, IpGeo currentIpGeo, CustomerType currentCustomerType)
    {
        // A latitude or longitude of exactly zero counts as missing, for the client here and for
        // each server below.
        if (servers == null || servers.Count == 0 || currentIpGeo == null || currentIpGeo.Latitude.Equals(0D) || currentIpGeo.Longitude.Equals(0D))
        {
            _logger.Warn("One of the necessary variables is zero. Cancel operation");
            return null;
        }

        VpnServer result = null;

        var clientCords = new GeoCoordinate(currentIpGeo.Latitude, currentIpGeo.Longitude);
        // The start bound is about Earth's circumference, so any real great-circle distance, which
        // is at most about 20000 km, falls below it.
        var minDistanceKm = 40000d;
        foreach (var server in servers)
        {
            if(!IsCustomerServer(server, currentCustomerType))
            {
                continue;
            }

            if (!server.Latitude.Equals(0d) && !server.Longitude.Equals(0d) && !string.IsNullOrEmpty(server.City) && !string.IsNullOrEmpty(server.Name))
            {
                var serverCords = new GeoCoordinate(server.Latitude, server.Longitude);
                // GetDistanceTo returns meters, and dividing by 1000 gives kilometres for the
                // comparison.
                var distanceToCurrentServer = clientCords.GetDistanceTo(serverCords) / 1000.0d;
                // The strict less-than keeps the first of several equally distant servers.
                if (distanceToCurrentServer < minDistanceKm)
                {
                    result = GenerateBestLocationServer(server);
                    minDistanceKm = distanceToCurrentServer;
                }
            }
        }

        if (result is not null)
        {
            _logger.Info($"Finally best location is {result.Name} in {result.City}");
        }

        return result;
    }

    /// <summary>Generates a fake server from <see cref="VpnServer"/>.</summary>
    /// <param name="source">Server for copy.</param>
    /// <returns>New instance of BestLocationServer</returns>
    private static VpnServer GenerateBestLocationServer(VpnServer source) => new(source.City, source.Country, source.CountryCode, new List<string>(source.Groups), source.RoundtripTime - 1, source.IpAddress,
        source.Latitude, source.Longitude, source.Name, source.PointOfPresent, source.CityLocalized, source.CountryLocalized, source.Capacity, source.ScrambleWord);

    /// <summary>
    /// Maps the customer tier to the server flag that must be set. Unknown tiers use IsPremium,
    /// matching the default in ByPingLatency.
    /// </summary>
    private static bool IsCustomerServer(VpnServer server, CustomerType customerType) => customerType switch
    {
        CustomerType.Free => server.IsFreemium,
        CustomerType.Overquota => server.IsOverquota,
        CustomerType.Paid => server.IsPremium,
        _ => server.IsPremium,
    };
}

/*
 * Counts of countries, cities and servers read from JSON, each given both in total and for free
 * use. A key that is absent leaves its count at 0.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities.Customer;

public class LocationsInfo
{
    [JsonProperty("countries_count")]
    public int CountriesCount { get; set; }

    [JsonProperty("cities_count")]
    public int CitiesCount { get; set; }

    [JsonProperty("free_cities_count")]
    public int FreeCitiesCount { get; set; }

    [JsonProperty("free_countries_count")]
    public int FreeCountriesCount { get; set; }

    [JsonProperty("free_servers_count")]
    public int FreeServersCount { get; set; }

    [JsonProperty("servers_count")]
    public int ServersCount { get; set; }
}

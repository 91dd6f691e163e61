using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WinClient.Common.Entities.Converters;

namespace WinClient.Common.Entities;


/// <summary>
/// Server entry as the UI shows it; ScrambleWord, RoundtripTime and favorite state are client-side
/// and never come from JSON.
/// </summary>
[DebuggerDisplay("[{CountryCode}] {City} ({Country}) {CityLocalized} ({CountryLocalized})")]
public class VpnServer
{
    /// <summary>
    /// Set indicating whether this server is premium or not
    /// </summary>
    [JsonProperty("groups")]
    public ICollection<string> Groups { get; } = new List<string>();

    public VpnServer()
    {
    }

    /// <summary>
    /// Groups is stored as passed, so a null here makes the three tier flags false.
    /// </summary>
    public VpnServer(
        string city,
        string country,
        string countryCode,
        ICollection<string> groups,
        long roundtripTime,
        string ipAddress,
        double latitude,
        double longitude,
        string name,
        string pop,
        string cityLocalized,
        string countryLocalized,
        int capacity,
        string scrambleWord)
    {
        City = city;
        Country = country;
        CountryCode = countryCode;
        Groups = groups;
        RoundtripTime = roundtripTime;
        IpAddress = ipAddress;
        Latitude = latitude;
        Longitude = longitude;
        Name = name;
        PointOfPresent = pop;
        CityLocalized = cityLocalized;
        CountryLocalized = countryLocalized;
        Capacity = capacity;
        ScrambleWord = scrambleWord;
    }

    /// <summary>
    /// Determines the name of the server node (uswest4, etc.)
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Indicates the point of presence where the server is located (premium.lax, freemium.dal, etc.)
    /// </summary>
    [JsonProperty("pop")]
    public string PointOfPresent { get; set; }

    /// <summary>
    /// Property used to determine the capacity of the server
    /// </summary>
    [JsonProperty("capacity")]
    [JsonConverter(typeof(IntJsonConverter))]
    public int Capacity { get; set; }
    /// <summary>
    /// Name of the city of this server
    /// </summary>
    [JsonProperty("city")]
    public string City { get; set; }
    /// <summary>
    /// Name of the country of this server
    /// </summary>
    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("city_localized")]
    public string CityLocalized { get; set; }

    [JsonProperty("country_localized")]
    public string CountryLocalized { get; set; }


    /// <summary>
    /// Initials of the country of this server (US, CA, FR, etc)
    /// </summary>
    [JsonProperty("country_code")]
    public string CountryCode { get; set; }

    /// <summary>
    /// Ip address of the server
    /// </summary>
    [JsonProperty("ip_address")]
    public string IpAddress { get; set; }
    /// <summary>
    /// Geographic latitude of the server
    /// </summary>
    [JsonProperty("latitude")]
    [JsonConverter(typeof(DoubleJsonConverter))]
    public double Latitude { get; set; }
    /// <summary>
    /// Geographic longitude of the server
    /// </summary>
    [JsonProperty("longitude")]
    [JsonConverter(typeof(DoubleJsonConverter))]
    public double Longitude { get; set; }

    /// <summary>
    /// Excluded from JSON, so only the constructor or a setter can give it a value.
    /// </summary>
    [JsonIgnore]
    public string ScrambleWord { get; set; }


    /// <summary>
    /// Matches any group containing PREMIUM ignoring case, e.g. "premium.lax" counts; a null Groups
    /// gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsPremium => Groups?.Any(s => s.IndexOf("PREMIUM", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? false;

    [JsonIgnore]
    public bool IsOverquota => Groups?.Any(s => s.IndexOf("OVERQUOTA", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? false;

    /// <summary>
    /// Matches on "FREEMIUM", which is stricter than the "FREE" test used for customer types.
    /// </summary>
    [JsonIgnore]
    public bool IsFreemium => Groups?.Any(s => s.IndexOf("FREEMIUM", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? false;

    /// <summary>
    /// Kept outside JSON, yet Equals compares it, so two copies differ after only one is measured.
    /// </summary>
    [JsonIgnore]
    public long RoundtripTime { get; set; }

    [JsonIgnore]
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Equals compares Groups as sets of equal size, treats coordinates within 0.01 as equal, and
    /// treats a null ScrambleWord the same as an empty one.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is VpnServer server && server.City == City && server.Country == Country && server.CountryCode == CountryCode &&
            (server.Groups == null && Groups == null ||
             server.Groups != null && Groups != null && server.Groups.Count == Groups.Count &&
             server.Groups.All(Groups.Contains))
            && server.IsPremium == IsPremium && server.IsOverquota == IsOverquota &&
            server.IsFreemium == IsFreemium && server.RoundtripTime == RoundtripTime && server.IpAddress == IpAddress &&
            // when the value of the double parsed slightly differently from the API (31.4014 vs 31.4013999999) the server is the same from the UI standpoint
            // so it should be considered the same server
            System.Math.Abs(server.Latitude - Latitude) < 0.01 && System.Math.Abs(server.Longitude - Longitude) < 0.01 &&
            server.Name == Name && server.Capacity == Capacity && (server.ScrambleWord ?? string.Empty) == (ScrambleWord ?? string.Empty))
        {
            return true;
        }
        return false;
    }
}

using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WinClient.Common.Entities.Customer;

/// <summary>
/// Customer account and subscription details read from the service.
/// </summary>
public class CustomerData
{
    public CustomerData()
    {
    }

    public CustomerData(
        string username,
        bool activeVpn, string email, string vpnUsername,
        string loginUrl, DateTime startDate, DateTime endDate, string clientType,
        int? speedLimitMbps, string connectionsLimit,
        int? trafficTotalMegabytes, int? trafficLeftMegabytes, string premiumDate, string serverGroup,
        List<string> servers, ProtocolsPriority protocolsPriority, bool isDefaultPassword, bool accountTypeV1)
    {
        Username = username;
        ActiveVpn = activeVpn;
        Email = email;
        VpnUsername = vpnUsername;
        LoginUrl = loginUrl;
        StartDate = startDate;
        EndDate = endDate;
        ClientType = clientType;
        SpeedLimitMbps = speedLimitMbps;
        ConnectionsLimit = connectionsLimit;
        TrafficTotalMegabytes = trafficTotalMegabytes;
        TrafficLeftMegabytes = trafficLeftMegabytes;
        PremiumDate = premiumDate;
        ServerGroup = serverGroup;
        Servers = servers;
        ProtocolsPriority = protocolsPriority;
        IsDefaultPassword = isDefaultPassword;
        AccountTypeV1 = accountTypeV1;
    }
    /// <summary>
    /// Username of the customer
    /// </summary>
    [JsonProperty("username")]
    public string Username { get; set; }
    /// <summary>
    /// Property indicating whether the customer has an active vpn
    /// </summary>
    [JsonProperty("active_vpn")]
    public bool ActiveVpn { get; set; } = true;

    /// <summary>
    /// Email of the customer
    /// </summary>
    [JsonProperty("email")]
    public string Email { get; set; }
    [JsonProperty("vpn_username")]
    public string VpnUsername { get; set; }
    [JsonProperty("login_url")]
    public string LoginUrl { get; set; }
    /// <summary>
    /// Start Date of the subscription
    /// </summary>
    [JsonProperty("start_date")]
    public DateTime StartDate { get; set; }
    /// <summary>
    /// End Date of the subscription
    /// </summary>
    [JsonProperty("end_date")]
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Holds the "sku" value, which GetCustomerType uses to decide the customer tier.
    /// </summary>
    [JsonProperty("sku")]
    public string ClientType { get; set; }

    /// <summary>
    /// Speed limit in Mbps, if null there is no speed limit
    /// </summary>
    [JsonProperty("speed_limit_mbps")] public int? SpeedLimitMbps { get; set; }

    /// <summary>
    /// Kept as a string and never parsed here.
    /// </summary>
    [JsonProperty("connections_limit")] public string ConnectionsLimit { get; set; }

    /// <summary>
    /// Total traffic in Megabytes (null if infinite)
    /// </summary>
    [JsonProperty("traffic_total_mb")] public int? TrafficTotalMegabytes { get; set; }

    /// <summary>
    /// A list of servers the customer can connect to.
    /// </summary>
    [JsonProperty("servers")] public List<string> Servers { get; set; } = new ();

    /// <summary>
    /// Indicates if this account has the default password or not.
    /// </summary>
    [JsonProperty("is_default_password")] public bool IsDefaultPassword { get; set; } = true;

    [JsonProperty("locations")]
    public LocationsInfo LocationsInfo { get; set; }
    /// <summary>
    /// Left traffic in Megabytes (null if infinite)
    /// </summary>
    [JsonProperty("traffic_left_mb")] public int? TrafficLeftMegabytes { get; set; }
    /// <summary>
    /// Holds the "session_id" value from the service.
    /// </summary>
    [JsonProperty("session_id")]
    public string ActiveConnectionAccessToken { get; set; }

    [JsonProperty("premium_date")] public string PremiumDate { get; set; }

    [JsonProperty("server_group")] public string ServerGroup { get; set; }

    [JsonProperty("country_code")]
    public string CountryCode { get; set; }

    [JsonProperty("state")] public string State { get; set; }

    [JsonProperty("best_country")] public string BestCountry { get; set; }

    [JsonProperty("best_city")] public string BestCity { get; set; }

    [JsonProperty("protocols")] public ProtocolsPriority ProtocolsPriority { get; set; }

    [JsonProperty("addons")]
    public string[] Addons { get; set; } = Array.Empty<string>();

    [JsonProperty("available_addons")]
    public string[] AvailableAddons { get; set; } = Array.Empty<string>();

    [JsonProperty("account_type_v1")]
    public bool? AccountTypeV1 { get; set; }

    [JsonProperty("settings_account")]
    public AccountSettings AccountSettings { get; set; }

    [JsonProperty("best_location_algorithm")]
    public string BestLocationAlgorithm { get; set; }
}

/*
 * Two flags read from JSON: whether the DNS is set and whether the user is authorized.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace WinClient.Common.Entities.ControlTower;

[DebuggerDisplay("Correct DNS: {DnsSet} Authorized: {UserAuthorized}")]
public class DnsStatus
{
    [JsonProperty("dns_set")] public bool DnsSet { get; set; }

    [JsonProperty("user_authorized")] public bool UserAuthorized { get; set; }
}

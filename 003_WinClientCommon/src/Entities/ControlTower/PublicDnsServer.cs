/*
 * Describes one public DNS server as read from JSON: description, countries, coordinates and
 * server type.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace WinClient.Common.Entities.ControlTower;

[DebuggerDisplay("[{Address}] {Description}")]
public class PublicDnsServer
{
    /// <summary>
    /// Address is excluded from JSON, so it stays null after deserialization unless code sets it.
    /// </summary>
    [JsonIgnore]
    public string Address { get; set; }
    [JsonProperty("description")]
    public string Description { get; set; }
    [JsonProperty("countries")]
    public string[] Countries { get; set; }
    [JsonProperty("latitude")]
    public double Latitude {get; set; }
    [JsonProperty("longitude")]
    public double Longitude {get; set; }
    [JsonProperty("server_type")]
    public string ServerType { get; set; }
}

using Newtonsoft.Json;

namespace WinClient.Common.Entities;

/// <summary>
/// The client's public IP and its location.
/// </summary>
public class IpGeo : BaseModel
{
    [JsonProperty("ip")]
    public string Ip { get; set; }

    [JsonProperty("latitude")]
    public double Latitude { get; set; }

    [JsonProperty("longitude")]
    public double Longitude { get; set; }
}

using Newtonsoft.Json;

namespace WinClient.Common.Entities;

/// <summary>
/// Leak check reply: true when traffic leaves outside the VPN.
/// </summary>
public class CheckExposed
{
    [JsonProperty("exposed")]
    public bool Exposed { get; set; }
}

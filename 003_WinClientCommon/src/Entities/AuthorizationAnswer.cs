using Newtonsoft.Json;

namespace WinClient.Common.Entities;

/// <summary>
/// Login reply: a token and the VPN username, or a code and reason on failure.
/// </summary>
public class AuthorizationAnswer : BaseModel
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("username")]
    public string Username { get; set; }
}

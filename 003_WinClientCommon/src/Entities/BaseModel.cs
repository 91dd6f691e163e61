using Newtonsoft.Json;

namespace WinClient.Common.Entities;

/// <summary>
/// Common reply envelope of the client API: a status, and on failure a code, reason or error.
/// </summary>
public class BaseModel
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("reason")]
    public string Reason { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }
}

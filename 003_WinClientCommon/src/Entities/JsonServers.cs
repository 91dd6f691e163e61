using Newtonsoft.Json;
using WinClient.Common.Entities.Server;

namespace WinClient.Common.Entities;

/// <summary>
/// Envelope of the server list reply.
/// </summary>
public class JsonServers : BaseModel
{
    [JsonProperty("data")]
    public ServersList Data { get; set; }
}

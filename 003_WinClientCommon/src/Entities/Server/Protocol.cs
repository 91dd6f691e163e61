/*
 * A server protocol as read from JSON: its name, whether scrambling is enabled, and the scramble
 * word.
 */
using Newtonsoft.Json;

namespace WinClient.Common.Entities.Server;

public class Protocol
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("scramble_enabled")]
    public bool ScrambleEnabled { get; set; }

    [JsonProperty("scramble_word")]
    public string ScrambleWord { get; set; }
}

/*
 * Top-level JSON envelope of a Firefly message: its channel name and data section.
 */
using Newtonsoft.Json;

namespace WinClient.Serenity;

public class FireflyMessage
{
    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("data")]
    public DataSection Data { get; set; }
}

/*
 * Holds one named entry of blocked and unblocked counts over a number of days, each property read
 * from the JSON key given on it.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace WinClient.Common.Entities.ControlTower;

[DebuggerDisplay("Name: {Name}, Blocked {Blocked}, Unblocked: {Unblocked}")]
public class BlockStatistic
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("blocked")]
    public long Blocked { get; set; }

    [JsonProperty("unblocked")]
    public long Unblocked { get; set; }

    [JsonProperty("days")]
    public int Days { get; set; }
} 

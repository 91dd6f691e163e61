/*
 * Wraps an array of block statistics under the JSON key "data", alongside the fields inherited
 * from BaseModel.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace WinClient.Common.Entities.ControlTower;

[DebuggerDisplay("Statistics: {BlockStatistics.Length} Status: {Status}")]
public class BlockStatsMessage : BaseModel
{
    public BlockStatsMessage()
    {
        // Starts as an empty array, so the array is not null when the JSON has no data key.
        BlockStatistics = System.Array.Empty<BlockStatistic>();
    }

    [JsonProperty("data")]
    public BlockStatistic[] BlockStatistics { get; set; }
}

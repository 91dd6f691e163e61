using System;
using System.Linq;
using WinClient.Common.Entities.ControlTower;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// What Control Tower blocked and let through over the period the backend reports.
    /// </summary>
    public class BlockStatisticModel
    {
        public BlockStatisticModel(BlockStatistic[] statistics)
        {
            Items = statistics ?? Array.Empty<BlockStatistic>();
            Days = Items.Length == 0 ? 0 : Items.Max(s => s.Days);
        }

        public BlockStatistic[] Items { get; }

        public int Days { get; }

        public string Period => Days <= 1
            ? Localization.EventsForTheLast24Hours
            : Days <= 7 ? Localization.EventsForTheLast7Days : Localization.EventsForTheLast30Days;
    }
}

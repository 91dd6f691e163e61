using System;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// What the kill switch blocks: all traffic or only the listed programs, which servers stay
    /// reachable, and whether the local network stays open.
    /// </summary>
    [Serializable]
    public class KillSwitchSettings
    {
        public KillSwitchSettings(bool blockAll, string[] serversToAllow, string[] filesToBlock, bool allowLocal)
        {
            BlockAll = blockAll;
            ServersToAllow = serversToAllow;
            FilesToBlock = filesToBlock;
            AllowLocal = allowLocal;
        }

        public bool BlockAll { get; }
        public string[] ServersToAllow { get; }
        public string[] FilesToBlock { get; }
        public bool AllowLocal { get; }
    }
}

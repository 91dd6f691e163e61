using System;
using WinClient.Common.Enums;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// Turns the kill switch on, off or to leak protection; echoed back when done.
    /// </summary>
    [Serializable]
    public class IPCMessageKillSwitch : IIPCMessage
    {
        public const string KillSwitchCommand = "KillSwitch";

        public IPCMessageKillSwitch(KillSwitchState state, KillSwitchSettings settings)
        {
            KillSwitchState = state;
            Settings = settings;
        }

        public string Command => KillSwitchCommand;
        public KillSwitchState KillSwitchState { get; }
        public KillSwitchSettings Settings { get; }
    }
}

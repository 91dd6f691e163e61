using System;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// A plain text command, such as "ping".
    /// </summary>
    [Serializable]
    public class IPCMessage : IIPCMessage
    {
        public IPCMessage(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }
}

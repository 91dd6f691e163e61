using System;
using WinClient.Common.Entities;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// The service's answer to the client; Command carries the result text.
    /// </summary>
    [Serializable]
    public class IPCMessageConnectResult : IIPCMessage
    {
        public IPCMessageConnectResult(string command, ErrorReason errorReason)
        {
            Command = command;
            ErrorReason = errorReason;
        }

        public string Command { get; }
        public ErrorReason ErrorReason { get; }
    }
}

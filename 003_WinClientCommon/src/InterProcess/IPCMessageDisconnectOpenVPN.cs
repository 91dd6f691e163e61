/*
 * Asks for an OpenVPN disconnect. It carries no data and has a 20-second timeout.
 */
using System;

namespace WinClient.Common.InterProcess
{
    [Serializable]
    public class IPCMessageDisconnectOpenVPN : IIPCMessage
    {
        public string Command => "OpenVPN:Disconnect";
    }
}

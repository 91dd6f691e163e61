/*
 * Asks for the IKEv2 route. It carries no data and has a 3-second timeout.
 */
using System;

namespace WinClient.Common.InterProcess
{
    [Serializable]
    public class IPCMessageAddRouteIKEv2 : IIPCMessage
    {
        public string Command => "IKEv2:AddRoute";
    }
}

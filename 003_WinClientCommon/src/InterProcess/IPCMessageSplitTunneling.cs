/*
 * Sends the split tunnelling state. Unlike the other messages, its properties are settable and
 * filled by an initializer, so arrays left unset stay null. It gets the default 10-second timeout.
 */
using System;
using WinClient.Common.Enums;

namespace WinClient.Common.InterProcess
{
    [Serializable]
    public class IPCMessageSplitTunneling : IIPCMessage
    {
        public string Command => "SplitTunneling";
        public bool IsEnabled { get; set; }
        public SplitTunnelingMode TunnelMode { get; set; }
        public ConnectionEvent ConnectionEvent { get; set; }
        public string[] Apps { get; set; }
        public string[] Websites { get; set; }
    }
}

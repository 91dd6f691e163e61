namespace WinClient.Common.InterProcess
{
    public static class IPCMessageHelper
    {
        /// <summary>
        /// How long the client keeps the pipe open for a message, and after which the service drops
        /// its late answer.
        /// </summary>
        public static int GetMillisecondsTimeout(this IIPCMessage message)
        {
            return message switch
            {
                IPCMessageOpenVPN => 90000,
                IPCMessageWireguard { Command: IPCMessageWireguard.ConnectCommand } => 45000,
                IPCMessageWireguard or IPCMessageDisconnectOpenVPN => 20000,
                IPCMessageAppUpdate or IPCMessageOpenVPNRemoveAdapter => 30000,
                IPCMessageAddRouteIKEv2 => 3000,
                _ => 10000
            };
        }
    }
}

/*
 * Asks the service to remove the OpenVPN adapter. It passes the credentials, protocol, port and
 * management port but no server. The values are read-only after construction, and
 * GetMillisecondsTimeout gives the message 30 seconds.
 */
using System;

namespace WinClient.Common.InterProcess
{
    [Serializable]
    public class IPCMessageOpenVPNRemoveAdapter : IIPCMessage
    {
        public IPCMessageOpenVPNRemoveAdapter(string username, string password, string protocol, string port, int managementPort)
        {
            Username = username;
            Password = password;
            Protocol = protocol;
            Port = port;
            ManagementPort = managementPort;
        }

        public string Command => "OpenVPN:RemoveAdapter";
        public string Username { get; }
        public string Password { get; }
        public string Protocol { get; }
        public string Port { get; }
        public int ManagementPort { get; }
    }
}

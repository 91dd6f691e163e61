/*
 * Carries what the service needs to start an OpenVPN connection: the server, the credentials, the
 * protocol and port, DCO use, the management port and the scramble mask. Every value is set once
 * in the constructor and is read-only after that. GetMillisecondsTimeout gives this message 90
 * seconds, the longest of any message.
 */
using System;

namespace WinClient.Common.InterProcess
{
    [Serializable]
    public class IPCMessageOpenVPN : IIPCMessage
    {
        public IPCMessageOpenVPN(string serverIp, string serverName, string username, string password, string protocol,
            string port, bool useDcoDevice, int managementPort, string scrambleMask)
        {
            ServerIp = serverIp;
            ServerName = serverName;
            Username = username;
            Password = password;
            Protocol = protocol;
            Port = port;
            UseDcoDevice = useDcoDevice;
            ManagementPort = managementPort;
            ScrambleMask = scrambleMask;
        }

        /// <summary>
        /// The Command value is fixed, so every instance of this type names the same action.
        /// </summary>
        public string Command => "OpenVPN:Connect";
        public string ServerIp { get; }
        public string ServerName { get; }
        public string Username { get; }
        public string Password { get; }
        public string Protocol { get; }
        public string Port { get; }
        public bool UseDcoDevice { get; }
        public int ManagementPort { get; }
        public string ScrambleMask { get; }
    }
}

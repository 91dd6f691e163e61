/*
 * A WireGuard message in which the command text alone tells connect from disconnect. That text
 * also sets the timeout: GetMillisecondsTimeout checks for ConnectCommand first and gives it 45
 * seconds, and any other WireGuard message gets 20 seconds.
 */
using System;

namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// Connects WireGuard with the session keys, or (built from false) disconnects it.
    /// </summary>
    [Serializable]
    public class IPCMessageWireguard : IIPCMessage
    {
        public const string ConnectCommand = "Wireguard:Connect";
        public const string DisconnectCommand = "Wireguard:Disconnect";

        /// <summary>
        /// Chains to the bool constructor with true, so a message that carries keys always has
        /// ConnectCommand.
        /// </summary>
        public IPCMessageWireguard(string publicKey, string privateKey, string endpoint, string clientAddress, string staleSessionTimeout)
            : this(true)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
            Endpoint = endpoint;
            ClientAddress = clientAddress;
            StaleSessionTimeout = staleSessionTimeout;
        }

        /// <summary>
        /// Built from false, the message carries DisconnectCommand and leaves every key and address
        /// null.
        /// </summary>
        public IPCMessageWireguard(bool connect)
        {
            Command = connect ? ConnectCommand : DisconnectCommand;
        }

        public string Command { get; }
        public string PublicKey { get; }
        public string PrivateKey { get; }
        public string Endpoint { get; }
        public string ClientAddress { get; }
        public string StaleSessionTimeout { get; }
    }
}

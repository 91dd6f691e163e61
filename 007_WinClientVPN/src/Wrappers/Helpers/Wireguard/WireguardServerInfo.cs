namespace WinClient.VPN.Wrappers.Helpers.Wireguard;

/// <summary>
/// What a node's WireGuard login hands out: the tunnel settings and what logout needs.
/// </summary>
public class WireguardServerInfo
{
    public WireguardServerInfo(string endpoint, string clientAddress, string publicKey, string privateKey, string staleSessionTimeout, string sessionPublicKey, string serverAddress)
    {
        Endpoint = endpoint;
        ClientAddress = clientAddress;
        PublicKey = publicKey;
        PrivateKey = privateKey;
        StaleSessionTimeout = staleSessionTimeout;
        SessionPublicKey = sessionPublicKey;
        ServerAddress = serverAddress;
    }

    public string Endpoint { get; }

    public string ClientAddress { get; }

    /// <summary>
    /// The server's (peer's) public key.
    /// </summary>
    public string PublicKey { get; }

    public string PrivateKey { get; }

    public string StaleSessionTimeout { get; }

    /// <summary>
    /// The client's public key of this session, sent back on logout.
    /// </summary>
    public string SessionPublicKey { get; }

    public string ServerAddress { get; }
}

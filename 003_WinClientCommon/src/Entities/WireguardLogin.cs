/*
 * Adds the values of a WireGuard session to the status fields of WireguardResponse: client address
 * and key pair, server address, port and key, and the stale session timeout.
 */
namespace WinClient.Common.Entities;

public class WireguardLogin : WireguardResponse
{
    public string WGIPAddress { get; set; }
    public string WGPrivateKey { get; set; }
    public string WGPublicKey { get; set; }
    public string ServerIPAddress { get; set; }
    public int ServerListeningPort { get; set; }
    public string ServerPublicKey { get; set; }
    public string StaleSessionTimeout { get; set; }
}

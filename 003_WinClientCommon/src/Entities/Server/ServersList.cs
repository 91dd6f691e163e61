/*
 * Holds the server and protocol lists read from JSON. The get-only lists are created in the
 * constructor, and Newtonsoft fills them in place.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WinClient.Common.Entities.Server;

public class ServersList
{
    [JsonProperty("servers")]
    public List<VpnServer> VpnServers { get; }

    [JsonProperty("protocols")]
    public List<Protocol> Protocols { get; }

    public ServersList()
    {
        VpnServers = new List<VpnServer>();
        Protocols = new List<Protocol>();
    }
}

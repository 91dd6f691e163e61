/*
 * Settings for an OpenVPN connection: protocol, port, scramble and DCO flags, all fixed at
 * construction.
 */
using WinClient.Common.Enums;

namespace WinClient.Common.Entities.VPN;

public class OpenVPNInfo : IVPNInfo
{
    public VPNType VPNType => VPNType.OpenVPN;

    public string Protocol { get; }
    public string Port { get; }
    public bool Scramble { get; }

    public bool UseDco { get; }

    public OpenVPNInfo(bool useDco, string protocol = "UDP", string port = "1194", bool scramble = false)
    {
        Protocol = protocol?.ToUpperInvariant();
        // Scramble overrides the given port with "3074". The protocol is upper-cased, so "tcp" is
        // stored as "TCP".
        Port = scramble ? "3074" : port;
        Scramble = scramble;
        UseDco = useDco;
    }
} 

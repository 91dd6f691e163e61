using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace WinClient.VPN.Wrappers.Helpers;

public static class OpenVpnConfig
{
    // The servers' CA certificate and TLS key are not part of these sources: they are files that
    // ship beside the OpenVPN program under these names.
    public const string CaFileName = "ca.crt";
    public const string TlsAuthKeyFileName = "ta.key";

    // Forward slashes, as a backslash is an escape character in OpenVPN config files.
    private static string LibraryFile(string name) => Path.Combine(Common.Helpers.AboutApp.ExeFolder, "OpenVPN", name).Replace('\\', '/');

    public static async Task<string> Generate(string path, string serverIp, string serverName, string protocol, string port, bool useDco, string scrambleWord)
    {
        var lines = new List<string>
        {
            "client",
            "dev tun",
            $"dev-node \"{(useDco ? OpenVPN.VPNNAMEDCO : OpenVPN.VPNNAMETAP)}\"",
            $"windows-driver {(useDco ? "ovpn-dco" : "tap-windows6")}",
            $"proto {protocol}",
            $"remote {serverIp} {port}",
            "nobind",
            "persist-key",
            "persist-tun",
            "resolv-retry infinite",
            "remote-cert-tls server",
            $"verify-x509-name {serverName} name",
            "auth-user-pass",
            "auth-nocache",
            "verb 3",
            $"ca \"{LibraryFile(CaFileName)}\"",
            $"tls-auth \"{LibraryFile(TlsAuthKeyFileName)}\" 1"
        };

        if (!string.IsNullOrEmpty(scrambleWord))
        {
            lines.Add($"scramble xormask {scrambleWord}");
        }

        using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
        {
            await writer.WriteAsync(string.Join("\n", lines) + "\n").ConfigureAwait(false);
        }

        return path;
    }
}

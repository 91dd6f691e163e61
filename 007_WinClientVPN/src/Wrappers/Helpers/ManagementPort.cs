/*
 * Picks a random TCP port in the 34000–35000 band that no local listener currently holds.
 */
using System.Linq;
using System.Net.NetworkInformation;
using WinClient.Common.Cryptography;

namespace WinClient.VPN.Wrappers.Helpers;

public class ManagementPort : IManagementPort
{
    private const int MIN_PORT_VALUE = 34000;
    private const int MAX_PORT_VALUE = 35000;

    public int Generate
    {
        get
        {
            int port;

            // Redraws until a free port comes up. Each check takes a fresh snapshot of the active
            // TCP listeners.
            do
            {
                port = SecureRandom.Generate(MIN_PORT_VALUE, MAX_PORT_VALUE);
            }
            while (IsUsed(port));

            return port;
        }
    }

    private static bool IsUsed(int port)
    {
        var tcpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

        return tcpListeners.Any(tcpListener => tcpListener.Port == port);
    }
}

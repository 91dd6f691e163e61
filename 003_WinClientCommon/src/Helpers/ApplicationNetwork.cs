using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// The machine's network interfaces, read once and kept until a refresh is asked for.
    /// </summary>
    public static class ApplicationNetwork
    {
        private static NetworkInterface[]? _interfaces;

        public static NetworkInterface[] GetAllNetworkInterfaces(bool forceRefresh = true)
        {
            var interfaces = _interfaces;
            if (forceRefresh || interfaces is null)
                _interfaces = interfaces = NetworkInterface.GetAllNetworkInterfaces();
            return interfaces;
        }

        public static Task<NetworkInterface[]> GetAllNetworkInterfacesAsync(bool forceRefresh)
        {
            return Task.Run(() => GetAllNetworkInterfaces(forceRefresh));
        }
    }
}

/*
 * Identifies the client's own tunnel adapters by name, checks whether Windows and the current
 * adapters allow the DCO OpenVPN adapter, and measures traffic on one named interface for a
 * session. NetworkConnection keeps a byte-count baseline: Connected records the interface's
 * counters, GetConnectionInfo subtracts that baseline from the live IPv4 statistics, and
 * Disconnected resets it to zero. ConnectionInfo carries the result, and ConnectionInfo.Empty
 * stands for no network, a missing interface or a failed read.
 */
#pragma warning disable CA1416
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using NLog;
using WinClient.Common.Cryptography;
using WinClient.VPN.Wrappers;

namespace WinClient.VPN
{
    public static class TunnelConfig
    {
        /// <summary>
        /// True when any interface returned by GetAllNetworkInterfaces(true) has exactly the DCO
        /// adapter name; == on strings compares ordinally and is case-sensitive, so only an exact
        /// match counts.
        /// </summary>
        public static bool HasDcoAdapter()
        {
            return Common.Helpers.ApplicationNetwork.GetAllNetworkInterfaces(true)
                .Any(i => i.Name == OpenVPN.VPNNAMEDCO);
        }

        /// <summary>
        /// Maps each adapter name to its VPN type; both OpenVPN adapter names map to OpenVPN, so
        /// filtering on OpenVPN yields two names.
        /// </summary>
        public static readonly Dictionary<string, Common.Enums.VPNType> OurTunnelNameMapping = new()
        {
            { OpenVPN.VPNNAMEDCO, Common.Enums.VPNType.OpenVPN },
            { OpenVPN.VPNNAMETAP, Common.Enums.VPNType.OpenVPN },
            { Wireguard.VPNNAME, Common.Enums.VPNType.WireGuard },
            { IKEv2.VPNNAME, Common.Enums.VPNType.IKEv2 },
        };

        /// <summary>
        /// Static initializers run in textual order, so this field must stay below the dictionary;
        /// placed above it, it would read a null mapping during type initialization.
        /// </summary>
        public static readonly string[] OurTunnelNames = OurTunnelNameMapping.Keys.ToArray();

        public static bool WindowsSupportsDco()
        {
            var majorVersion = Environment.OSVersion.Version.Major;
            var buildNumber = Environment.OSVersion.Version.Build;

            // Both parts must hold: for example 10.0.19045 passes, while 10.0.18363 fails because
            // its build is below 19041.
            return majorVersion >= 10 && buildNumber >= Windows10DcoMinimalBuildRequirementVersion20H1;
        }

        public const int Windows10DcoMinimalBuildRequirementVersion20H1 = 19041;

        /// <summary>
        /// Matches by prefix, so an adapter name that begins with one of the known names also
        /// counts; StartsWith(string) compares using the current culture. A null or empty name
        /// returns false at once, a null type searches every known name, and a given type searches
        /// only the names mapped to it.
        /// </summary>
        public static bool ContainsTunnelName(string adapterName, Common.Enums.VPNType? type = null)
        {
            if (string.IsNullOrEmpty(adapterName))
                return false;

            if (type == null)
            {
                return OurTunnelNames.Any(adapterName.StartsWith);
            }
            else
            {
                return OurTunnelNameMapping
                    .Where(pair => pair.Value == type)
                    .Select(i => i.Key)
                    .Any(adapterName.StartsWith);
            }
        }
    }

    public class NetworkConnection
    {
        private static readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Counters captured by Connected; zero after construction and after Disconnected.
        /// </summary>
        private long _sentBefore;
        private long _receivedBefore;
        private readonly string _interfaceName = "";



        public NetworkConnection(string interfaceName)
        {
            _interfaceName = interfaceName;
        }

        public ConnectionInfo GetConnectionInfo()
        {
            try
            {
                // With no network available, the interface lookup is skipped and Empty is
                // returned.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return ConnectionInfo.Empty;

                // Exact name match ignoring case, unlike the prefix matching in TunnelConfig.
                var networkInterface = Array.Find(Common.Helpers.ApplicationNetwork.GetAllNetworkInterfaces(false), i => string.Equals(i.Name, _interfaceName, StringComparison.OrdinalIgnoreCase));

                if (networkInterface == null)
                {
                    _logger.Warn($"networkInterface {_interfaceName} is null");
                    return ConnectionInfo.Empty;
                }

                var statistics = networkInterface.GetIPv4Statistics();
                // Deltas against the baseline: 5,000 bytes sent now with a baseline of 1,200 gives
                // 3,800.
                var sent = statistics.BytesSent - _sentBefore;
                var received = statistics.BytesReceived - _receivedBefore;

                return new ConnectionInfo(_interfaceName, sent, received, true);
            }
            catch (System.Net.NetworkInformation.NetworkInformationException ex)
            {
                _logger.Warn(ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return ConnectionInfo.Empty;
        }

        public void Connected()
        {
            // GetConnectionInfo already subtracts the current baseline, so this stores the raw
            // counters when the baseline is zero, as after construction or Disconnected; when the
            // lookup returns Empty, the baseline becomes 0.
            var currentStats = GetConnectionInfo();
            _sentBefore = currentStats.SentBytes;
            _receivedBefore = currentStats.ReceivedBytes;
        }

        public void Disconnected()
        {
            _sentBefore = 0;
            _receivedBefore = 0;
        }
    }

    public class ConnectionInfo
    {
        public ConnectionInfo(string interfaceName, long sentBytes, long receivedBytes, bool active)
        {
            InterfaceName = interfaceName;
            SentBytes = sentBytes;
            ReceivedBytes = receivedBytes;
            Active = active;
        }

        public long ReceivedBytes { get; }

        public bool Active { get; }

        public string InterfaceName { get; }

        public long SentBytes { get; }

        /// <summary>
        /// checked makes an overflowing sum throw OverflowException instead of wrapping to a
        /// negative value.
        /// </summary>
        public long TotalBytes => checked(SentBytes + ReceivedBytes);

        /// <summary>
        /// Creates a new instance on each access, with zero counts and Active false.
        /// </summary>
        public static ConnectionInfo Empty => new(string.Empty, 0, 0, false);
    }
}
#pragma warning restore CA1416

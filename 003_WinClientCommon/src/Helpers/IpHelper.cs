using System;
using System.Collections.Generic;
using System.Net;
using WinClient.KillSwitch.Entities;

namespace WinClient.Common.Helpers
{
    public static class IpHelper
    {
        /// <summary>
        /// An IPv4 address as a number. hostOrder false keeps the bytes as they stand in the address
        /// (what IPAddress(long) and IN_ADDR take); true puts the first octet highest.
        /// </summary>
        public static uint Ip4ToUInt32(this string ip, bool hostOrder)
        {
            var bytes = IPAddress.Parse(ip).GetAddressBytes();
            if (hostOrder == BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Local network ranges, host order: the private networks, link-local and multicast.
        /// </summary>
        public static IEnumerable<NetworkRange> GetLocalNetRanges()
        {
            yield return Range("10.0.0.0", "10.255.255.255");
            yield return Range("172.16.0.0", "172.31.255.255");
            yield return Range("192.168.0.0", "192.168.255.255");
            yield return Range("169.254.0.0", "169.254.255.255");
            yield return Range("224.0.0.0", "239.255.255.255");
        }

        private static NetworkRange Range(string start, string end)
        {
            return new NetworkRange(start.Ip4ToUInt32(true), end.Ip4ToUInt32(true));
        }
    }
}

using System;

namespace WinClient.KillSwitch.Entities
{
    /// <summary>
    /// IPv4 range held as two uint addresses, with value equality on both ends.
    /// </summary>
    public class NetworkRange
    {
        public NetworkRange(uint ipv4AddressStart, uint ipv4AddressEnd)
        {
            Ipv4AddressStart = ipv4AddressStart;
            Ipv4AddressEnd = ipv4AddressEnd;
        }

        public uint Ipv4AddressStart { get; }

        public uint Ipv4AddressEnd { get; }

        /// <summary>
        /// Serves a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            // XOR gives the same hash for swapped bounds. Equal ranges still always hash alike, as
            // Equals requires.
            return Ipv4AddressStart.GetHashCode() ^ Ipv4AddressEnd.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if(obj is not NetworkRange networkRange)
            {
                return false;
            }

            return Ipv4AddressStart == networkRange.Ipv4AddressStart && Ipv4AddressEnd == networkRange.Ipv4AddressEnd;
        }
    }
}

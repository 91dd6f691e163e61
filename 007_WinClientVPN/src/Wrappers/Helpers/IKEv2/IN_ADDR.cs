/*
 * Holds an IPv4 address as four bytes, built from bytes or a dotted string, compared byte by byte
 * and printed as dotted decimal.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	/// <summary>
	/// IPv4 address as the IP helper API lays it out: 4 bytes in network order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct IN_ADDR
	{
		public byte s_b1;
		public byte s_b2;
		public byte s_b3;
		public byte s_b4;

		/// <summary>
		/// Reads the first four bytes; a shorter array throws IndexOutOfRangeException.
		/// </summary>
		public IN_ADDR(byte[] address)
		{
			s_b1 = address[0];
			s_b2 = address[1];
			s_b3 = address[2];
			s_b4 = address[3];
		}

		public IN_ADDR(string address) : this(IPAddress.Parse(address).GetAddressBytes())
		{
		}

		public static IN_ADDR INADDR_ANY => new IN_ADDR(new byte[] { 0, 0, 0, 0 });

		public static IN_ADDR INADDR_BROADCAST => new IN_ADDR(new byte[] { 255, 255, 255, 255 });

		public static bool operator ==(IN_ADDR left, IN_ADDR right) => left.Equals(right);

		public static bool operator !=(IN_ADDR left, IN_ADDR right) => !left.Equals(right);

		public override bool Equals(object obj) => obj is IN_ADDR other && s_b1 == other.s_b1 && s_b2 == other.s_b2 && s_b3 == other.s_b3 && s_b4 == other.s_b4;

		public override int GetHashCode() => (s_b1 << 24) | (s_b2 << 16) | (s_b3 << 8) | s_b4;

		public override string ToString() => $"{s_b1}.{s_b2}.{s_b3}.{s_b4}";
	}
}

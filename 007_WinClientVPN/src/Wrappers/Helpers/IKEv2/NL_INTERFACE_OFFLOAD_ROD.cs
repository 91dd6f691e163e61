/*
 * One-byte interop struct holding an interface's offload capability bits, with ToString returning
 * the enum's text form.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClient.VPN.Wrappers.Helpers.IKEv2
{
	/// <summary>
	/// Pack = 1 and Size = 1 keep the managed layout at exactly one byte, matching the byte-sized
	/// flags enum.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 1)]
	public struct NL_INTERFACE_OFFLOAD_ROD
	{
		public SupportedFlags Flags;


		public enum SupportedFlags : byte
		{
			NlChecksumSupported = 0b00000001,
			NlOptionsSupported = 0b00000010,
			TlDatagramChecksumSupported = 0b00000100,
			TlStreamChecksumSupported = 0b00001000,
			TlStreamOptionsSupported = 0b00010000,
			FastPathCompatible = 0b00100000,
			TlLargeSendOffloadSupported = 0b01000000,
			TlGiantSendOffloadSupported = 0b10000000
		}

		public override string ToString()
		{
			return Flags.ToString();
		}
	}
}

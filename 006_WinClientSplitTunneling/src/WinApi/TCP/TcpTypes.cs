using System.Runtime.InteropServices;

namespace WinClient.SplitTunneling.WinApi.TCP
{
    // IPv4 TCP table types as tcpmib.h defines them.

    public enum MIB_TCP_STATE : uint
    {
        MIB_TCP_STATE_LISTEN = 2,
        MIB_TCP_STATE_DELETE_TCB = 12
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW
    {
        public MIB_TCP_STATE dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW2
    {
        public MIB_TCP_STATE dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
        public uint dwOffloadState;
    }

    /// <summary>
    /// The native table has a variable length; SizeConst = 1 maps only the first row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPTABLE2
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public MIB_TCPROW2[] table;
    }
}

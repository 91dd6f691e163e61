/*
 * Declares the native calls the service makes: kernel32's LoadLibrary and the tunnel.dll entry
 * point that takes a configuration file path.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClient.Wireguard.Service.Helpers
{
    public static class NativeMethods
    {
        /// <summary>
        /// The path is marshalled as a UTF-16 string, using the cdecl calling convention.
        /// </summary>
        [DllImport("tunnel.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "WireGuardTunnelService")]
        public static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
    }
}

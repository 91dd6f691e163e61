/*
 * Drops existing TCP connections on a background task so that split tunneling rules apply to them.
 * CloseAllConnections checks the settings and hands off to CloseAllTcpConnections. That method
 * reads the system TCP table with GetTcpTable2 and resolves each owning process's file path.
 * Depending on the tunnel mode and the listed application paths, it deletes the connection with
 * SetTcpEntry. Listening sockets, processes whose path comes back empty, and processes under the
 * application's own folder are left open.
 */
using System.Runtime.InteropServices;
using NLog;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;
using WinClient.SplitTunneling.WinApi.TCP;
using WinClient.VPN.Wrappers;

namespace WinClient.SplitTunneling
{
    internal static class TcpManager
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Returns at once without waiting, so the caller never sees the outcome; any exception
        /// from the scan is logged, not rethrown. Nothing happens for a Destroy event or when
        /// AppPaths is null or empty.
        /// </summary>
        public static void CloseAllConnections(SplitTunnelSettings settings)
        {
            if (settings.ConnectionEvent == ConnectionEvent.Destroy ||
                (settings.AppPaths?.Any() != true))
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                try
                {
                    CloseAllTcpConnections(settings);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
        }

        private static void CloseAllTcpConnections(SplitTunnelSettings settings)
        {
            var appPaths = settings.AppPaths ?? [];
            // tableSize is passed by ref to the first GetTcpTable2 call and comes back holding the
            // byte count the full table needs.
            var tableSize = Marshal.SizeOf(typeof(MIB_TCPTABLE2));
            var tableRowSize = Marshal.SizeOf(typeof(MIB_TCPROW2));
            // The first call uses a one-row buffer only to learn the real size; anything but
            // ERROR_INSUFFICIENT_BUFFER or success (at most one row) is treated as failure.
            var tablePtr = Marshal.AllocHGlobal(tableSize);
            try
            {
                var err = NetworkNativeMethods.GetTcpTable2(tablePtr, ref tableSize, true);
                if (err != Win32Error.ERROR_INSUFFICIENT_BUFFER && err != Win32Error.ERROR_SUCCESS)
                {
                    _logger.Warn($"GetTcpTable2 getting table size error: {err}");
                    return;
                }

                // The probe buffer is swapped for one of the reported size; the finally block
                // frees whichever buffer tablePtr holds last.
                Marshal.FreeHGlobal(tablePtr);
                tablePtr = Marshal.AllocHGlobal(tableSize);
                err = NetworkNativeMethods.GetTcpTable2(tablePtr, ref tableSize, true);
                if (err != Win32Error.ERROR_SUCCESS)
                {
                    _logger.Warn($"GetTcpTable2 getting TCP table error: {err}");
                    return;
                }

                var tcpTable = (MIB_TCPTABLE2)Marshal.PtrToStructure(tablePtr, typeof(MIB_TCPTABLE2))!;
                // Rows start right after the 4-byte dwNumEntries count and are copied out one by
                // one, stepping by the marshalled row size, so nothing later reads the native
                // table.
                var tableRowPtr = tablePtr + 4;
                ICollection<MIB_TCPROW2> tcpConnections = new List<MIB_TCPROW2>();
                for (var i = 0; i < tcpTable.dwNumEntries; i++)
                {
                    var tcpRow2 = (MIB_TCPROW2)Marshal.PtrToStructure(tableRowPtr, typeof(MIB_TCPROW2))!;
                    tcpConnections.Add(tcpRow2);
                    tableRowPtr += tableRowSize;
                }

                if (!tcpConnections.Any())
                {
                    return;
                }

                // Empty entries are dropped first, and the rest are made absolute so they compare
                // directly with the absolute process path at the match step.
                appPaths = appPaths.Where(p => !string.IsNullOrEmpty(p)).Select(Path.GetFullPath).ToArray();
                // A single native row buffer is allocated on the first close and reused for every
                // later one, then freed after the loop.
                var rowPtr = IntPtr.Zero;
                // Caches each pid's path, empty results included, so a process owning many
                // connections is looked up only once.
                var processPaths = new Dictionary<uint /*pid*/, string /*filePath*/>();
                foreach (var tcpRow2 in tcpConnections)
                {
                    // Setting the state to DELETE_TCB makes SetTcpEntry drop the connection with
                    // these endpoints; the return code is discarded.
                    void CloseTcp()
                    {
                        var tcpRow = new MIB_TCPROW
                        {
                            dwLocalAddr = tcpRow2.dwLocalAddr,
                            dwLocalPort = tcpRow2.dwLocalPort,
                            dwRemoteAddr = tcpRow2.dwRemoteAddr,
                            dwRemotePort = tcpRow2.dwRemotePort,
                            dwState = MIB_TCP_STATE.MIB_TCP_STATE_DELETE_TCB
                        };
                        if (rowPtr == IntPtr.Zero)
                        {
                            rowPtr = Marshal.AllocHGlobal(tableRowSize);
                        }

                        Marshal.StructureToPtr(tcpRow, rowPtr, true);
                        _ = NetworkNativeMethods.SetTcpEntry(rowPtr);
                    }

                    if (tcpRow2.dwState != MIB_TCP_STATE.MIB_TCP_STATE_LISTEN)
                    {
                        try
                        {
                            string filePath;
                            var pid = tcpRow2.dwOwningPid;
                            if (processPaths.ContainsKey(pid))
                            {
                                filePath = processPaths[pid];
                            }
                            else
                            {
                                filePath = ProcessHelper.GetProcessFilePath(pid);
                                processPaths.Add(pid, filePath);
                            }

                            if (string.IsNullOrEmpty(filePath))
                            {
                                continue;
                            }

                            // Connections owned by programs inside the application's own folder
                            // are never closed.
                            if (filePath.StartsWith(AboutApp.ExeFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var isProxyApp = appPaths.Any(path => string.Equals(path, Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase));
                            // In General mode the listed apps are the exceptions, so every other
                            // app's connections are closed. In any other mode only the listed
                            // apps' connections are closed. For example, with AppPaths =
                            // [C:\A\a.exe], a connection from a.exe is kept in General mode and
                            // closed otherwise.
                            if (settings.TunnelMode == SplitTunnelingMode.General)
                            {
                                if (isProxyApp)
                                {
                                    continue;
                                }
                                CloseTcp();
                            }
                            else
                            {
                                if (!isProxyApp)
                                {
                                    continue;
                                }
                                CloseTcp();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one row is logged with its endpoints, and the loop
                            // moves on to the next connection.
                            _logger.Warn($"{tcpRow2.dwLocalAddr}:{tcpRow2.dwLocalPort} <-> {tcpRow2.dwRemoteAddr}:{tcpRow2.dwRemotePort} \"{ex.Message}\"");
                        }
                    }
                }
                if (rowPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure<MIB_TCPROW>(rowPtr);
                    Marshal.FreeHGlobal(rowPtr);
                }
            }
            finally
            {
                if (tablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tablePtr);
                }
            }
        }
    }
}

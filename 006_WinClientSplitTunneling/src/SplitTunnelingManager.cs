/*
 * Serialises split-tunnel changes behind one lock and pairs the route changes in
 * SplitTunnelingRouting with the WFP filters in SplitTunneling. Up first tears down an active
 * tunnel, then sets the routes, writes the resulting tunnel address into
 * settings.InternetInterface and installs the filters. Down restores the routes before it removes
 * the filters. Every call is bracketed by a Started and a Finished trace line, and the Finished
 * line is written from a finally block even when the call fails.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using NLog;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.SplitTunneling.Data;

namespace WinClient.SplitTunneling
{
    public static class SplitTunnelingManager
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        private static readonly object LockObject = new object();

        public static bool Up(SplitTunnelSettings settings)
        {
            lock (LockObject)
            {
                try
                {
                    // C# lock is reentrant on the same thread, so calling Down from inside this
                    // lock does not deadlock; Up carries on whatever Down returns.
                    if (SplitTunneling.IsActive())
                    {
                        _logger.Trace($"Tunnel works, turning it DOWN before UP. User selected mode: [{settings.TunnelMode}]");

                        //If SplitTunneling is active we must turn it down firstly
                        Down(settings);
                    }

                    Started(settings);

                    //If user hasn't selected any apps and websites with InternetOnly mode, no tunnel is applied.

                    if (!settings.AppPaths.Any() && !settings.Websites.Any() && settings.TunnelMode == SplitTunnelingMode.InternetOnly)
                    {
                        _logger.Trace($"No actions required for [{settings.TunnelMode}] user hasn't selected apps or websites");
                        return true;
                    }

                    if (!SplitTunnelingRouting.TunnelUp(settings, out var tunnelIp))
                    {
                        return false;
                    }

                    // Mutates the caller's settings: in InternetOnly mode this becomes the ISP
                    // address, in VpnOnly mode the VPN adapter's IPv4 address, and
                    // SplitTunneling.Up rejects it if it is empty.
                    settings.InternetInterface = tunnelIp;

                    if (SplitTunneling.Up(settings))
                    {
                        return true;
                    }

                    // Without the filters the routing changes are undone too.
                    SplitTunnelingRouting.TunnelDown(settings);
                    return false;
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    return false;
                }
                finally
                {
                    Finished(settings);
                }
            }
        }

        public static bool Down(SplitTunnelSettings settings)
        {
            lock (LockObject)
            {
                try
                {
                    Started(settings);

                    // The method's result comes only from SplitTunneling.Down; TunnelDown returns
                    // nothing.
                    SplitTunnelingRouting.TunnelDown(settings);

                    return SplitTunneling.Down(settings);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    return false;
                }
                finally
                {
                    Finished(settings);
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills methodName with the calling method, so a call from Up logs
        /// "[Started] SplitTunneling [UP], ..." through ChangeRecord.
        /// </summary>
        private static void Started(SplitTunnelSettings settings, [CallerMemberName] string methodName = "UnknownStarted")
        {
            ChangeRecord(settings, methodName, "Started");
        }

        private static void Finished(SplitTunnelSettings settings, [CallerMemberName] string methodName = "UnknownFinished")
        {
            ChangeRecord(settings, methodName, "Finished");
        }

        /// <summary>
        /// Writes one trace line with the mode, event, address and lists; a null list is written
        /// empty.
        /// </summary>
        private static void ChangeRecord(SplitTunnelSettings settings, string methodName, [CallerMemberName] string actionMethodName = "unknownAction")
        {
            // settings must not be null here, because TunnelMode and ConnectionEvent are read
            // without a check.
            _logger.Trace(
                $"[{actionMethodName}] SplitTunneling [{methodName.ToUpper()}], " +
                $"mode [{settings.TunnelMode.ToString()}] " +
                $"event: [{settings.ConnectionEvent.ToString()}] " +
                (settings.InternetInterface != null ? $"tunnelIp: [{settings.InternetInterface}] " : "tunnelIp not found ") +
                $"webs: [{string.Join(", ", settings.Websites ?? [])}] " +
                $"apps: [{string.Join(", ", settings.AppPaths ?? [])}]");
        }
    }
}

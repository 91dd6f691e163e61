/*
 * Public entry point that drives the shared FilterManager under one lock. On picks between
 * blocking all traffic except allowed paths and blocking only chosen applications.
 * OnLeakProtection sets up DNS and IPv6 leak rules, and Off deletes the recorded filters and
 * closes the engine. Each turn-on path first clears the filters recorded before, so a new call
 * replaces the old rule set instead of adding to it. Errors inside each step sequence are logged
 * and not passed to the caller.
 */
using NLog;
using WinClient.Common;
using WinClient.Common.InterProcess;
using WinClient.KillSwitch.Entities;
using WinClient.Common.Helpers;

namespace WinClient.KillSwitch;

public static class KillSwitch
{
    private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private static readonly FilterManager _engineManager = FilterManager.Instance;
    private static readonly object objectToLock = new();

    public static void OnLeakProtection(KillSwitchSettings settings)
    {
        try
        {
            lock (objectToLock)
            {
                if (!_engineManager.IsOpened)
                {
                    _engineManager.Open();
                }
                // Earlier filters and app blocks go first, so the rules added below make up the
                // whole set.
                _engineManager.ClearWithoutBlock();
                // Port 53 is blocked before the tunnel adapters and client files get their own DNS
                // allowances, and the DNS and ARP caches are flushed in between.
                _engineManager.BlockDns();
                _engineManager.ClearDnsCache();
                _engineManager.DnsAllowToOurVpnAdaptersAndFiles();
                _engineManager.ClearArpCache();

                // Only IPv6 is blocked here; IPv4 keeps flowing.
                _engineManager.FilterBlockAll6();
                _engineManager.AllowClientFiles();
                _engineManager.AllowLoopback();

                _engineManager.AllowServerByIp("127.0.0.1");

                _engineManager.AllowVPNAdapters();
                _engineManager.AllowOurDnsServers();

                // Fixed client hosts, plus any hosts from settings, are resolved and allowed. URLs
                // are accepted because AllowServerByHostName reduces each entry to its host.
                var serversToAllow = new List<string>()
                {
                    "https://push.vendor.example/faye",
                    "https://SENTRY_PUBLIC_KEY@errors.vendor.example/11",
                    "https://www.vendor.example/",
                    "https://api.vendor.example",
                    "status.vendor.example"
                };
                if (settings.ServersToAllow != null)
                {
                    serversToAllow.AddRange(settings.ServersToAllow);
                }

                _engineManager.AllowServers(serversToAllow);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    public static void On(KillSwitchSettings settings)
    {
        lock (objectToLock)
        {
            // Null settings do nothing, and this is checked inside the lock.
            if (settings == null)
            {
                return;
            }

            if (settings.BlockAll)
            {
                _logger.Trace("[KS] [ON] Block all");
                BlockAllTurnOn(settings);
            }
            else
            {
                var filesToBlock = settings.FilesToBlock ?? [];
                _logger.Trace($"[KS] [ON] Block apps[{filesToBlock.Length}]: {string.Join(", ", filesToBlock.Select(Path.GetFileName))}");
                
                BlockSpecificTurnOn(settings, filesToBlock);
            }
        }
    }

    private static void BlockSpecificTurnOn(KillSwitchSettings settings, string[] blockFiles)
    {
        try
        {
            if (!_engineManager.IsOpened)
            {
                _engineManager.Open();
            }
            _engineManager.ClearWithoutBlock();
            // With an empty list only the clear runs, so no filters remain.
            if (!blockFiles.Any())
            {
                return;
            }

            var appDir = AboutApp.ExeFolder;
            // Files under the client's own folder are dropped, compared case-insensitively; null
            // entries are dropped too, since the test gives null instead of false. Example: with
            // folder C:\App, "c:\app\x.exe" is removed and "C:\Other\y.exe" is kept.
            blockFiles = blockFiles.Where(f => f?.StartsWith(appDir, StringComparison.OrdinalIgnoreCase) == false).ToArray();
            
            _engineManager.BlockApps(blockFiles);
            // Server allowances come after the app blocks, and AllowServersTraffic adds them only
            // while a tunnel is up.
            _engineManager.AllowServersTraffic(settings.ServersToAllow);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private static void BlockAllTurnOn(KillSwitchSettings settings)
    {
        try
        {
            if (!_engineManager.IsOpened)
            {
                _engineManager.Open();
            }
            _engineManager.ClearWithoutBlock();
            // Servers are resolved right after the clear, before any block filter of this sequence
            // exists.
            _engineManager.AllowServers(settings.ServersToAllow);

            _engineManager.ClearArpCache();
            _engineManager.ClearDnsCache();

            _engineManager.AllowClientFiles();
            Helpers.RegistryHelper.AddRegistryKeyToWorkIKEv2(_logger);

            _engineManager.DnsAllowToOurVpnAdaptersAndFiles();
            _engineManager.AllowLoopback();

            if (settings.AllowLocal)
            {
                _engineManager.AllowLocalNet();
            }

            _engineManager.AllowVPNAdapters();
            _engineManager.AllowOurDnsServers();
            // The DNS block and the block-all filters come last, after every allowance is in
            // place.
            _engineManager.BlockDns();

            _engineManager.BlockAll();

        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            // The old filters are gone: a failed step still ends in block-all, not in an open rule set.
            if (_engineManager.IsOpened)
            {
                _engineManager.BlockAll();
            }
        }
    }

    public static void Off()
    {
        try
        {
            lock (objectToLock)
            {
                _logger.Trace("[KS] [OFF]");
                // Filters are deleted while the handle is still open; Close then only releases the
                // handle and empties the list.
                _engineManager.ClearWithoutBlock();
                _engineManager.Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }
}

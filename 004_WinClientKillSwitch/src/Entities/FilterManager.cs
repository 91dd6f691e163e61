/*
 * Builds the kill-switch rule set on the native engine. Each Allow or Block method adds filters
 * through NativeMethods and records the returned GUID in the inherited list, so ClearWithoutBlock
 * can later delete them one by one. Blocked applications go into a separate native list that
 * ClearBlockedApps empties, because no GUID comes back for them. Tunnel adapters are found by
 * matching interface names against TunnelConfig. Host names become allowed IPv4 addresses through
 * DNS queries sent to resolvers that are allowed only for the lookup. BlockDns, FilterBlockAll6,
 * DnsAllowToOurVpnAdaptersAndFiles and AllowServersTraffic use Handle as it is and depend on an
 * earlier Open.
 */
using DnsClient;
using DnsClient.Protocol;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.KillSwitch.Helpers;
using WinClient.VPN;

namespace WinClient.KillSwitch.Entities;

internal class FilterManager : FilterEngine
{
    /// <summary>
    /// Passed to the IPv4 and IPv6 port blocks and to the per-adapter and per-file DNS allowances.
    /// </summary>
    private const uint DnsPort = 53;

    /// <summary>
    /// The client's own DNS servers. AllowServer queries these in place of the system resolvers
    /// whenever the system list contains either of them.
    /// </summary>
    private static readonly NameServer[] DnsAddresses = [
        new IPAddress(IpHelper.Ip4ToUInt32(Constants.DNS1, false)),
        new IPAddress(IpHelper.Ip4ToUInt32(Constants.DNS2, false)),
    ];

    /// <summary>
    /// Client executables that get allow rules in AllowClientFiles and DNS allowances in
    /// DnsAllowToOurVpnAdaptersAndFiles. Both methods skip entries that do not exist on disk.
    /// </summary>
    private static readonly List<string> _filesToAllow = [
        Path.Combine(AboutApp.ExeFolder, "WinClient.ARM.exe"),
        Path.Combine(AboutApp.ExeFolder, "WinClient.Service.exe"),
        Path.Combine(AboutApp.ExeFolder, "WinClient.Wireguard.Service.exe"),
        Path.Combine(AboutApp.ExeFolder, "OpenVPN", "TorneriaOpenVPN.exe")
    ];

    /// <summary>
    /// Shared instance used by KillSwitch, so all callers work on one engine handle and one GUID
    /// list.
    /// </summary>
    internal static FilterManager Instance = _instance ??= new();

    private static FilterManager _instance;

    #region Block

    #region Clear

    /// <summary>
    /// Removes the application blocks added by BlockApps. Those blocks are not in the GUID list, so
    /// deleting by GUID does not reach them.
    /// </summary>
    internal void ClearBlockedApps()
    {
        Open();

        NativeMethods.ClearBlockedApps(Handle);
    }

    /// <summary>
    /// Expands a wildcard only in the file part, e.g. "C:\\A\\*.exe" lists matching files in C:\\A;
    /// a missing folder gives no files.
    /// </summary>
    internal static string[] GetPathFilesByMask(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return [];
        }

        // Example: "C:\A\*.exe" splits into directory "C:\A" and pattern "*.exe". A wildcard in
        // the directory part reaches Directory.Exists unchanged, so the result is empty.
        if (path.Contains("*"))
        {
            var dirName = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(dirName) || string.IsNullOrEmpty(fileName) || !Directory.Exists(dirName))
            {
                return [];
            }

            return Directory.GetFiles(dirName, fileName);
        }

        // A path without a wildcard comes back unchecked; BlockSpecificExe tests whether it exists
        // and logs a file that is missing.
        return [path];
    }

    #endregion

    internal void BlockApps(string[] appsList)
    {
        Open();

        appsList ??= [];
        if (!appsList.Any())
        {
            _logger.Warn("[KS] No block apps");
            return;
        }

        // Duplicate paths collapse here, so each file gets one rule per adapter.
        var uniqueApps = new HashSet<string>(appsList);

        // get tunnel info
        var appPermittedNics = ApplicationNetwork.GetAllNetworkInterfaces()
            .Where(x => TunnelConfig.ContainsTunnelName(x.Name))
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .ToArray();
        if (appPermittedNics.Any())
        {
            var appPermittedAddresses = new HashSet<string>()
            {
                "127.0.0.1"
            };
            
            foreach (var appPermittedNic in appPermittedNics)
            {
                var ipProperties = appPermittedNic.GetIPProperties();
                if (ipProperties is null)
                {
                    continue;
                }
            
                var unicastAddresses = ipProperties.UnicastAddresses;
                foreach(var ip in unicastAddresses)
                {
                    // Only IPv4 addresses are collected, since Ip4ToUInt32 and the native array
                    // hold 32-bit values.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        appPermittedAddresses.Add(ip.Address.ToString());
                    }
                }
            }

            foreach (var appPermittedNic in appPermittedNics)
            {
                if (appPermittedNic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
            
                foreach (var file in uniqueApps)
                {
                    // Guid.Parse throws if an interface Id is not in GUID form, and that leaves
                    // BlockApps part-way through its work.
                    BlockSpecificExe(file, appPermittedAddresses.Select(a => IpHelper.Ip4ToUInt32(a, true)).ToArray(), Guid.Parse(appPermittedNic.Id));
                }
            }
            return;
        }
        
        // block all traffic for blocked apps
        foreach (var file in uniqueApps)
        {
            // With no tunnel up, the call gets Guid.Empty as the adapter and an empty address
            // array with a length of zero.
            BlockSpecificExe(file, [], Guid.Empty);
        }
    }

    #endregion

    #region Allow

    internal void AllowServersTraffic(string[] serversToAllow)
    {
        var appPermittedNics = ApplicationNetwork.GetAllNetworkInterfaces()
            .Where(x => TunnelConfig.ContainsTunnelName(x.Name))
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .ToArray();
        // Does nothing unless a tunnel is up, the same condition under which BlockApps builds
        // per-adapter rules.
        if (!appPermittedNics.Any())
        {
            return;
        }

        serversToAllow ??= [];
        var serversHashSet = new HashSet<string>();
        foreach (var item in serversToAllow)
        {
            // Only literal IPv4 addresses are kept; host names are ignored here.
            if (IsIp4Address(item))
            {
                serversHashSet.Add(item);
            }
        }

        NativeMethods.AllowServersTraffic(Handle, serversHashSet.Select(a => IpHelper.Ip4ToUInt32(a, true)).ToArray(), serversHashSet.Count);
    }

    internal bool BlockAll()
    {
        Open();

        var filterGuid = Guid.Empty;
        // Here a GUID is recorded whenever one comes back, even if the call reports failure.
        var result = NativeMethods.FilterBlockAll4(Handle, ref filterGuid);
        if (filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }

        // Reset so a failed IPv6 call cannot record the IPv4 GUID again. Success needs both results
        // to be zero.
        filterGuid = Guid.Empty;
        result += NativeMethods.FilterBlockAll6(Handle, ref filterGuid);
        if (filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }

        return result == 0;
    }

    internal void BlockDns()
    {
        // Uses Handle without calling Open, so the engine must already be open. Each direction is
        // recorded only if its native call returned zero together with a GUID.
        var filterGuid = Guid.Empty;
        if (NativeMethods.FilterBlockPort(Handle, DnsPort, ref filterGuid) == 0 && filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }

        filterGuid = Guid.Empty;
        if (NativeMethods.FilterBlockPortV6(Handle, DnsPort, ref filterGuid) == 0 && filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }
    }

    /// <summary>
    /// The GUID is recorded, so ClearWithoutBlock removes this filter as well.
    /// </summary>
    internal bool FilterBlockAll6()
    {
        var filterGuid = Guid.Empty;
        var result = NativeMethods.FilterBlockAll6(Handle, ref filterGuid);
        // Unlike BlockAll, the GUID is recorded only when the call also succeeds.
        if (result == 0 && filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }

        return result == 0;
    }

    internal void DnsAllowToOurVpnAdaptersAndFiles()
    {
        var guid = Guid.Empty;
        // Tunnel adapters are taken whatever their operational status. BlockApps and
        // AllowServersTraffic, by contrast, keep only adapters that are up.
        var nis = ApplicationNetwork.GetAllNetworkInterfaces()
            .Where(x => TunnelConfig.ContainsTunnelName(x.Name));
        foreach (var ni in nis)
        {
            guid = Guid.Empty;
            var result = NativeMethods.FilterAllowPortAdapter(Handle, DnsPort, Guid.Parse(ni.Id), ref guid);
            if (result == 0 && guid != Guid.Empty)
            {
                _listFilterGuidWithoutBlock.Add(guid);
            }
        }

        // Each existing client executable gets its own port-53 allowance, recorded only on
        // success.
        foreach (var item in _filesToAllow)
        {
            if (File.Exists(item))
            {
                guid = Guid.Empty;
                var result = NativeMethods.FilterAllowPortFilepath(Handle, DnsPort, item, ref guid);
                if (result == 0 && guid != Guid.Empty)
                {
                    _listFilterGuidWithoutBlock.Add(guid);
                }
            }
        }
    }

    internal void AllowLoopback()
    {
        Open();

        var filterGuid = Guid.Empty;
        if (NativeMethods.FilterAllowLoopBack4(Handle, ref filterGuid) == 0 && filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }

        filterGuid = Guid.Empty;
        if (NativeMethods.FilterAllowLoopBack6(Handle, ref filterGuid) == 0 && filterGuid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }
    }

    internal void AllowLocalNet()
    {
        Open();

        // Each range becomes one allow filter running from its IPv4 start address to its end
        // address.
        var netRanges = IpHelper.GetLocalNetRanges();
        foreach (var range in netRanges)
        {
            // Reset per range so a failed call cannot re-record the previous GUID.
            var guid = Guid.Empty;
            var result = NativeMethods.FilterAllowIpRange(Handle, range.Ipv4AddressStart, range.Ipv4AddressEnd, ref guid);
            if (result == 0 && guid != Guid.Empty)
            {
                _listFilterGuidWithoutBlock.Add(guid);
            }
        }
    }

    internal void AllowClientFiles()
    {
        foreach (var item in _filesToAllow)
        {
            if (File.Exists(item))
            {
                AllowFilePath(item);
            }
        }
    }

    internal void AllowVPNAdapters()
    {
        // Every adapter whose name matches a tunnel name is allowed, whether it is up or not.
        var nis = ApplicationNetwork.GetAllNetworkInterfaces()
            .Where(x => TunnelConfig.ContainsTunnelName(x.Name));
        foreach (var ni in nis)
        {
            AllowAdapter(ni);
        }
    }

    internal void AllowOurDnsServers()
    {
        // Both fixed DNS servers are allowed by IP; AllowServerByIpWithoutSavingGuid ignores a
        // value that is not IPv4.
        AllowServerByIp(Constants.DNS1);
        AllowServerByIp(Constants.DNS2);
    }

    internal void AllowServers(IEnumerable<string> hostNames)
    {
        hostNames ??= [];
        // Hosts resolve in parallel, so AllowServerByIp records GUIDs under a lock.
        Parallel.ForEach(hostNames, AllowServer);
    }

    private void AllowServer(string hostName)
    {
        // Errors are logged per host, so one failing host does not stop the other iterations of
        // the parallel loop.
        try
        {
            // A literal address skips DNS. An IPv6 literal parses here but is then ignored,
            // because only IPv4 gets a filter.
            if (IPAddress.TryParse(hostName, out _))
            {
                AllowServerByIp(hostName);
                return;
            }

            var nameServers = NameServer.ResolveNameServers(true, true).ToArray();
            // NameServer.Address is compared against DNS1 and DNS2. If either one matches, the
            // lookup uses only the fixed pair.
            if (nameServers.Any(s => s.Address is Constants.DNS1 or Constants.DNS2))
            {
                nameServers = DnsAddresses;
            }

            // Each resolver gets a temporary allow filter whose GUID is kept only in this list, so
            // the query can get out. These filters are deleted after the lookup, while the
            // resolved server addresses stay recorded in the shared list.
            var savedGuids = new List<Guid>();
            foreach (var dnsServer in nameServers)
            {
                var savedGuid = AllowServerByIpWithoutSavingGuid(dnsServer.Address);
                if (savedGuid != Guid.Empty)
                {
                    savedGuids.Add(savedGuid);
                }
            }

            AllowServerByHostName(hostName, nameServers);

            foreach (var guid in savedGuids)
            {
                DeleteByGuid(guid);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    #region Clear

    internal void ClearDnsCache()
    {
        try
        {
            NativeMethods.DnsFlushResolverCache();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    internal void ClearArpCache()
    {
        try
        {
            var nis = ApplicationNetwork.GetAllNetworkInterfaces();
            foreach (var ni in nis)
            {
                // Interfaces without IPv4 properties yield null and are skipped; the IPv4 index is
                // what FlushIpNetTable receives.
                var index = ni?.GetIPProperties()?.GetIPv4Properties()?.Index;
                if (index != null)
                {
                    FlushIpNetTable(index.Value);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    #endregion

    /// <summary>
    /// The returned GUID is not recorded; the caller must delete it or record it. An empty or
    /// non-IPv4 address or a native failure gives Guid.Empty.
    /// </summary>
    internal Guid AllowServerByIpWithoutSavingGuid(string serverIp)
    {
        var filterGuid = Guid.Empty;
        if (IsIp4Address(serverIp))
        {
            // Open is reached only for valid IPv4 input, so an invalid address never opens the
            // engine.
            Open();
            var result = NativeMethods.FilterAllowVPNServer(Handle, IpHelper.Ip4ToUInt32(serverIp, true), ref filterGuid);
            if (result != 0)
            {
                filterGuid = Guid.Empty;
            }
        }

        return filterGuid;
    }

    // The only addresses Ip4ToUInt32 and the native filters take.
    private static bool IsIp4Address(string value)
    {
        return IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
    }

    internal void AllowServerByIp(string serverIp)
    {
        var guid = AllowServerByIpWithoutSavingGuid(serverIp);
        if (guid != Guid.Empty)
        {
            // The lock is needed because AllowServers reaches this method from several threads at
            // once, both directly and through AllowServerByHostName.
            lock (_listFilterGuidWithoutBlock)
            {
                _listFilterGuidWithoutBlock.Add(guid);
            }
        }
    }

    private async Task RefreshDnsCache(string host)
    {
        try
        {
            // The result and any error are discarded; AllowServerByHostName starts this without
            // awaiting it, so it runs alongside the direct query.
            await Dns.GetHostEntryAsync(host).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    private void AllowServerByHostName(string hostName, NameServer[] nameServers)
    {
        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return;
            }

            var dnsHostName = new UriBuilder(hostName).Uri.Host;
            // A null resolver array falls back to the library's default options.
            var lookupClientOptions = nameServers != null
                ? new LookupClientOptions(nameServers)
                : new LookupClientOptions();

            _ = RefreshDnsCache(dnsHostName);

            // Errors do not throw, there are no retries, the timeout is 500 ms and there is no
            // cache. A silent resolver therefore costs one short wait and yields no answers
            // instead of an exception.
            lookupClientOptions.EnableAuditTrail = false;
            lookupClientOptions.ThrowDnsErrors = false;
            lookupClientOptions.Retries = 0;
            lookupClientOptions.Timeout = TimeSpan.FromMilliseconds(500);
            lookupClientOptions.ContinueOnDnsError = true;
            lookupClientOptions.ContinueOnEmptyResponse = true;
            lookupClientOptions.UseCache = false;
            var lookup = new LookupClient(lookupClientOptions);

            // Only A records are requested, so only the host's IPv4 addresses get allow filters,
            // each one recorded under the lock by AllowServerByIp.
            var result = lookup.Query(dnsHostName, QueryType.A, QueryClass.IN);
            if (result != null && result.Answers?.Any() == true)
            {
                var allIps = result.Answers.ARecords();
                foreach (var ip in allIps)
                {
                    AllowServerByIp(ip.Address.ToString());
                }
            }
        }
        catch (DnsResponseException)
        {
            _logger.Warn($"DNS query about server [{hostName}] failed");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }

    private void AllowAdapter(NetworkInterface adapter)
    {
        Open();

        var filterGuid = Guid.Empty;
        if (NativeMethods.FilterAllowVPNAdapter(Handle, Guid.Parse(adapter.Id), ref filterGuid) == 0 &&
            filterGuid != default)
        {
            _listFilterGuidWithoutBlock.Add(filterGuid);
        }
    }

    private void AllowFilePath(string filePath)
    {
        Open();

        var guid = Guid.Empty;
        var result = NativeMethods.FilterAllowFilePath(Handle, filePath, ref guid);
        if (result == 0 && guid != Guid.Empty)
        {
            _listFilterGuidWithoutBlock.Add(guid);
        }
    }

    internal void ClearWithoutBlock()
    {
        try
        {
            // Blocked apps are cleared first, whatever the GUID list holds. ClearBlockedApps also
            // opens the engine before the IsOpened check below.
            ClearBlockedApps();

            // With nothing recorded or no handle, the list is replaced and no deletion is tried.
            if (_listFilterGuidWithoutBlock == null || _listFilterGuidWithoutBlock.Count == 0 || !IsOpened)
            {
                _listFilterGuidWithoutBlock = [];
                return;
            }

            // A failed deletion is only logged by DeleteByGuid; the Clear below still drops its
            // GUID, so that filter is no longer tracked.
            foreach (var guid in _listFilterGuidWithoutBlock)
            {
                DeleteByGuid(guid);
            }

            _listFilterGuidWithoutBlock.Clear();
        }
        catch (Exception ex)
        {
            // An exception before Clear leaves the list as it was, so a later call tries the
            // remaining deletions again.
            _logger.Error(ex);
        }
    }

    private bool FlushIpNetTable(int index)
    {
        try
        {
            // A zero return means success. Failures and exceptions give false, which ClearArpCache
            // ignores.
            return NativeMethods.FlushIpNetTable(index) == 0;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
            return false;
        }
    }

    private void DeleteByGuid(Guid filterGuid)
    {
        try
        {
            // Guid.Empty names no recorded filter, so it is logged and skipped.
            if (filterGuid == Guid.Empty)
            {
                _logger.Warn("Error in DeleteByGuid. Guid is empty!!!");
                return;
            }

            Open();
            
            var result = NativeMethods.FilterDeleteByGuid(Handle, filterGuid);
            if (result != 0)
            {
                _logger.Warn("Error DeleteByGuid for " + filterGuid);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private void BlockSpecificExe(string path, uint[] appPermittedAddresses, Guid adapterGuid)
    {
        var allFiles = GetPathFilesByMask(path);
        foreach (var file in allFiles)
        {
            if (!File.Exists(file))
            {
                _logger.Warn("[KS] File not found: " + file);
                continue;
            }

            // The bare file name is the rule's user key, so files with the same name in different
            // folders share a key. These rules return no GUID and are removed only by
            // ClearBlockedApps.
            var ruleUserKey = Path.GetFileName(file);
            NativeMethods.FilterBlockFilePath(Handle, file, ruleUserKey, adapterGuid, appPermittedAddresses, appPermittedAddresses.Length);
        }
    }

    #endregion
}

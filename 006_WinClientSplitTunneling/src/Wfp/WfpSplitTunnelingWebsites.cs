/*
 * Builds the remote-address conditions of the website redirect filter for split tunnelling. Its
 * overrides supply the website layer, sublayer, provider context and callout keys, and report
 * whether any sites are set. AddComponent builds the filter's conditions by resolving each site at
 * the moment it runs.
 */
using System.Net;
using System.Net.Sockets;
using NLog;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.SplitTunneling.Wfp;

/// <summary>
/// Redirect filter for the configured websites. Each IPv4 address the sites resolve to becomes one
/// remote-address equality condition on a single filter.
/// </summary>
internal class WfpSplitTunnelingWebsites : WfpSplitTunnelingBase
{
    private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public WfpSplitTunnelingWebsites(SafeFwpmEngineHandle engine, SplitTunnelSettings settings,
        ICollection<ulong> historyFilters) : base(engine, settings, historyFilters)
    {
    }

    protected override string ApplyName => "Websites";

    protected override Guid LayerKey => SplitTunneling.FwpWebsiteRedirectLayer;
    protected override Guid SubLayerKey => SplitTunneling.ST_WEB_SUBLAYER_GROUP_GUID;
    protected override Guid ProviderContextKey => SplitTunneling.ST_WEB_PROVIDER_CONTEXT_GUID;
    protected override Guid CalloutKey => SplitTunneling.ST_WEBSITE_FILTER_CALLOUT_GUID;

    /// <summary>
    /// Also returns false for a null list, because ?.Any() yields null and null == true is false.
    /// </summary>
    protected override bool CanTurnTunnelUp()
    {
        return Settings.Websites?.Any() == true;
    }

    protected override void AddComponent(ref FWPM_FILTER0 filter)
    {
        var conditions = new List<FWPM_FILTER_CONDITION0>();
        foreach (var website in Settings.Websites)
        {
            // Sites that don't resolve are skipped, like missing apps.
            try
            {
                // UriBuilder accepts a bare name such as example.com by adding the http scheme, so
                // plain hosts and full URLs both reduce to their host.
                var host = new UriBuilder(website).Uri.Host;
                // Only IPv4 answers are kept because the condition value is a UInt32, so a site's
                // IPv6 addresses get no condition.
                foreach (var address in Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                {
                    conditions.Add(new FWPM_FILTER_CONDITION0
                    {
                        fieldKey = FirewallConditionGuids.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                        matchType = FirewallMatchType.Equal,
                        conditionValue = new FWP_CONDITION_VALUE0
                        {
                            type = FirewallDataType.UInt32,
                            value = new FWP_VALUE0_UNION { uint32 = address.ToString().Ip4ToUInt32(true) }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"[ST] Unable to resolve website {website}: {ex.Message}");
            }
        }

        if (conditions.Count > 0)
        {
            // The conditions are copied to unmanaged memory. The buffer is handed to
            // DisposeOnRelease instead of being freed here, because filterCondition still points
            // into it after this method returns.
            var buffer = conditions.ToArray().ToBuffer();
            DisposeOnRelease.Add(buffer);

            filter.filterCondition = buffer.DangerousGetHandle();
            // Matches the element count of the buffer, which is how many structures the native
            // side reads.
            filter.numFilterConditions = conditions.Count;
        }
    }
}

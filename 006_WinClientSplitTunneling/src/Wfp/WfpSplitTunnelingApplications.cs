/*
 * Installs and removes Windows Filtering Platform split-tunnel objects for a set of application
 * executables. Each configured path that exists and resolves to a WFP app id becomes one
 * FWPM_CONDITION_ALE_APP_ID condition on the filter that the base class builds. The base class
 * calls AddComponent while it adds the filter. The app-id buffers, condition arrays and byte blobs
 * created here go into the shared DisposeOnRelease list, so they stay valid while the engine reads
 * them and are freed only when the object is disposed.
 */
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using NtApiDotNet;
using WinClient.Common;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.SplitTunneling.Wfp;

internal class WfpSplitTunnelingApplications : WfpSplitTunnelingBase
{
    private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public WfpSplitTunnelingApplications(SafeFwpmEngineHandle engine, SplitTunnelSettings settings,
        ICollection<ulong> historyFilters) : base(engine, settings, historyFilters)
    {
    }

    protected override string ApplyName => "Apps";

    protected override Guid LayerKey => SplitTunneling.FwpAppRedirectLayer;
    protected override Guid SubLayerKey => SplitTunneling.ST_APP_SUBLAYER_GROUP_GUID;
    protected override Guid ProviderContextKey => SplitTunneling.ST_APP_PROVIDER_CONTEXT_GUID;
    protected override Guid CalloutKey => SplitTunneling.ST_APP_FILTER_CALLOUT_GUID;

    /// <summary>
    /// Null or empty AppPaths stops TunnelUp before any WFP object is added.
    /// </summary>
    protected override bool CanTurnTunnelUp()
    {
        return Settings.AppPaths?.Any() == true;
    }

    protected override void AddComponent(ref FWPM_FILTER0 filter)
    {
        var conditions = new List<FWPM_FILTER_CONDITION0>();
        foreach (var path in Settings.AppPaths)
        {
            // Missing files and failed app-id lookups only skip that path, so one bad entry does
            // not block the remaining applications.
            if (!File.Exists(path))
            {
                _logger.Trace("[ST] File not found: " + path);
                continue;
            }

            var fileApiResult = FirewallMethods.FwpmGetAppIdFromFileName0(path, out var appIdBuffer);
            if (fileApiResult != Win32Error.ERROR_SUCCESS)
            {
                _logger.Warn($"[ST] FwpmGetAppIdFromFileName0 {fileApiResult} error to get appId: {path}");
                continue;
            }

            DisposeOnRelease.Add(appIdBuffer);

            // The id is lowercased and re-encoded as UTF-16 bytes, and each becomes its own
            // condition with the same field key. WFP ORs conditions that share a field, so the
            // filter matches any listed application.
            var appId = GetAppIdFromBlob(appIdBuffer).ToLower();
            var condition = GetFilterApplication(appId);
            conditions.Add(condition);
        }

        // With no usable conditions the filter is left without any, and FwpmFilterAdd adds none.
        if (conditions.Count > 0)
        {
            // The condition array is marshalled into one unmanaged buffer that the filter points
            // to. It is kept in DisposeOnRelease so the pointer stays valid through
            // FwpmFilterAdd0.
            var buffer = conditions.ToArray().ToBuffer();
            DisposeOnRelease.Add(buffer);

            filter.filterCondition = buffer.DangerousGetHandle();
            filter.numFilterConditions = conditions.Count;
        }
    }

    private FWPM_FILTER_CONDITION0 GetFilterApplication(string appId)
    {
        var condition = new FWPM_FILTER_CONDITION0
        {
            fieldKey = FirewallConditionGuids.FWPM_CONDITION_ALE_APP_ID,
            matchType = FirewallMatchType.Equal
        };

        // The byte blob only points into this buffer, so the buffer must outlive the condition.
        // Adding it to DisposeOnRelease ties its lifetime to this object.
        var buffer = new SafeHGlobalBuffer(Encoding.Unicode.GetBytes(appId));
        DisposeOnRelease.Add(buffer);

        condition.conditionValue.type = FirewallDataType.ByteBlob;
        condition.conditionValue.value.byteBlob = SplitTunnelingUtils.CreateGlobal<FWP_BYTE_BLOB>((ref FWP_BYTE_BLOB blob) =>
        {
            blob.size = buffer.Length;
            blob.data = buffer.DangerousGetHandle();
        }, DisposeOnRelease);

        return condition;
    }

    public static string GetAppIdFromBlob(SafeBuffer appIdBuffer)
    {
        // The buffer is sized as exactly one FWP_BYTE_BLOB so Read at offset 0 is bounds-checked
        // against that struct.
        appIdBuffer.Initialize<FWP_BYTE_BLOB>(1);
        var blob = appIdBuffer.Read<FWP_BYTE_BLOB>(0);

        // The blob's bytes are decoded as UTF-16, which matches how GetFilterApplication encodes
        // them back.
        return Encoding.Unicode.GetString(blob.ToArray());
    }
}

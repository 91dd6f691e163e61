/*
 * Drives the lifecycle of one split-tunnel setup in WFP: a provider context carrying the gateway
 * address, a callout, a sublayer and a filter on one layer. Subclasses supply the layer, sublayer,
 * context and callout keys, a label and the filter conditions. TunnelUp first tears down any
 * existing setup found through the callout key, then adds the objects so that everything the
 * filter refers to exists before it. TunnelDown deletes in roughly the reverse order, so filters
 * go before the sublayer, callout and context they use. Filter ids are shared with the caller
 * through the history collection, and native buffers live in DisposeOnRelease until Dispose.
 */
using System.Runtime.InteropServices;
using NLog;
using WinClient.Common;
using WinClient.Common.Exceptions;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.Data;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.SplitTunneling.Wfp;

internal abstract class WfpSplitTunnelingBase : IDisposable
{
    private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    private readonly SafeFwpmEngineHandle _engine;
    private readonly ICollection<ulong> _historyFilters;
    /// <summary>
    /// Holds every unmanaged buffer handed to the engine or read back from it. Nothing is freed per
    /// call, so pointers stored in WFP structs stay valid until Dispose.
    /// </summary>
    protected readonly DisposableList<IDisposable> DisposeOnRelease = new();

    protected WfpSplitTunnelingBase(SafeFwpmEngineHandle engine, SplitTunnelSettings settings,
        ICollection<ulong> historyFilters)
    {
        _engine = engine;
        Settings = settings;
        _historyFilters = historyFilters;
    }


    protected abstract string ApplyName { get; }

    protected abstract Guid LayerKey { get; }
    protected abstract Guid SubLayerKey { get; }
    protected abstract Guid ProviderContextKey { get; }
    protected abstract Guid CalloutKey { get; }

    protected SplitTunnelSettings Settings { get; }

    public void Dispose()
    {
        DisposeOnRelease.Dispose();
    }


    /// <summary>
    /// An existing callout means an earlier setup is still installed, so it is removed before
    /// anything is re-added. The add order matters: the filter names the callout, sublayer and
    /// provider context, and the callout is created with UsesProviderContext.
    /// </summary>
    public void TunnelUp()
    {
        if (CheckCalloutExists(_engine, CalloutKey))
            if (!TunnelDown())
            {
                _logger.Warn("Unable turn tunneling UP, because DOWN failed");
                return;
            }

        if (!CanTurnTunnelUp())
            return;

        FwpmProviderContextAdd();
        FwpmCalloutAdd();
        FwpmSubLayerAdd();
        FwpmFilterAdd();
    }

    /// <summary>
    /// Deletion starts by sweeping the sublayer and then removing the ids recorded in the history,
    /// so filters are gone before the callout and context they reference. "Not found" results are
    /// tolerated, so calling this with nothing installed only logs nothing or logs errors and still
    /// returns true.
    /// </summary>
    public bool TunnelDown()
    {
        DeleteSublayerFilters();
        DeleteSublayer();
        FwpmFilterDeleteById();
        FwpmCalloutDeleteByKey();
        FwpmProviderContextDeleteByKey();

        return true;
    }

    protected abstract bool CanTurnTunnelUp();
    protected abstract void AddComponent(ref FWPM_FILTER0 filter);

    /// <summary>
    /// Existence is judged only by whether the lookup succeeds. The returned buffer is disposed in
    /// both cases.
    /// </summary>
    public static bool CheckCalloutExists(SafeFwpmEngineHandle engine, Guid calloutKey)
    {
        var result = FirewallMethods.FwpmCalloutGetByKey0(engine, calloutKey, out var buffer);

        var exists = result == Win32Error.ERROR_SUCCESS;
        buffer.Dispose();

        return exists;
    }

    /// <summary>
    /// Enumerates every filter on LayerKey for all action types and deletes those in this class's
    /// sublayer. This catches filters that are not in the id history, for example ones left from an
    /// earlier run.
    /// </summary>
    private void DeleteSublayerFilters()
    {
        var apiResult = Win32Error.ERROR_SUCCESS;
        var enumPtr = IntPtr.Zero;
        var enumTemplate = new SafeStructureInOutBuffer<FWPM_FILTER_ENUM_TEMPLATE0>();
        DisposeOnRelease.Add(enumTemplate);
        enumTemplate.Result = new FWPM_FILTER_ENUM_TEMPLATE0
        {
            layerKey = LayerKey,
            actionMask = FirewallActionType.All
        };

        try
        {
            apiResult = FirewallMethods.FwpmFilterCreateEnumHandle0(_engine, enumTemplate, out enumPtr);
            // FWP_E_FLTENUM_POST_IKEEXT_METHOD is accepted alongside success, so enumeration goes
            // ahead in that case.
            if (apiResult != Win32Error.ERROR_SUCCESS && apiResult != Win32Error.FWP_E_FLTENUM_POST_IKEEXT_METHOD)
            {
                _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmFilterCreateEnumHandle0)}",
                    apiResult));
                return;
            }

            SafeFwpmMemoryBuffer buffer;
            uint numEntriesReturned;
            do
            {
                // All entries are requested in one call. The loop repeats only when a batch fills
                // the requested count, and a zero-entry batch ends the sweep.
                if (FirewallMethods.FwpmFilterEnum0(_engine, enumPtr, int.MaxValue, out buffer, out numEntriesReturned) !=
                    Win32Error.ERROR_SUCCESS)
                    break;

                DisposeOnRelease.Add(buffer);

                if (numEntriesReturned == 0U)
                    return;

                // The enum result is an array of pointers to FWPM_FILTER0. The buffer is sized to
                // the returned count so ReadArray is bounds-checked.
                buffer.Initialize<IntPtr>(numEntriesReturned);
                var pointerArray = buffer.ReadArray<IntPtr>(0U, (int)numEntriesReturned);

                for (var i = 0; i < pointerArray.Length; ++i)
                {
                    var filter = Marshal.PtrToStructure<FWPM_FILTER0>(pointerArray[i]);
                    if (filter.subLayerKey == SubLayerKey)
                    {
                        apiResult = FirewallMethods.FwpmFilterDeleteById0(_engine, filter.filterId);
                        if (apiResult != Win32Error.ERROR_SUCCESS)
                            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmFilterDeleteById0)}",
                                apiResult));
                    }
                }
            } while (numEntriesReturned >= int.MaxValue);
        }
        finally
        {
            // The enum handle is destroyed on every exit path, including the early return on an
            // empty batch.
            if (enumPtr != IntPtr.Zero)
            {
                apiResult = FirewallMethods.FwpmFilterDestroyEnumHandle0(_engine, enumPtr);
                if (apiResult != Win32Error.ERROR_SUCCESS)
                    _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmFilterDestroyEnumHandle0)}",
                        apiResult));
            }
        }
    }

    private void DeleteSublayer()
    {
        var result = FirewallMethods.FwpmSubLayerDeleteByKey0(_engine, SubLayerKey);
        if (result != Win32Error.ERROR_SUCCESS && result != Win32Error.FWP_E_SUBLAYER_NOT_FOUND)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmSubLayerDeleteByKey0)}", result));
    }

    /// <summary>
    /// The history is copied first because entries are removed while iterating. An id already gone
    /// from WFP is still dropped from the history, so stale ids do not build up.
    /// </summary>
    private void FwpmFilterDeleteById()
    {
        foreach (var historyFilter in _historyFilters.ToArray())
        {
            var result = FirewallMethods.FwpmFilterDeleteById0(_engine, historyFilter);
            if (result != Win32Error.ERROR_SUCCESS && result != Win32Error.FWP_E_FILTER_NOT_FOUND)
                _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmFilterDeleteById0)}", result));

            _logger.Trace($"* Filter [{historyFilter}] has removed");
            _historyFilters.Remove(historyFilter);
        }
    }

    private void FwpmProviderContextDeleteByKey()
    {
        var result = FirewallMethods.FwpmProviderContextDeleteByKey0(_engine, ProviderContextKey);
        if (result != Win32Error.ERROR_SUCCESS && result != Win32Error.FWP_E_CONTEXT_NOT_FOUND)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmProviderContextDeleteByKey0)}", result));
    }

    private void FwpmCalloutDeleteByKey()
    {
        if (!CheckCalloutExists(_engine, CalloutKey))
            return;

        var result = FirewallMethods.FwpmCalloutDeleteByKey0(_engine, CalloutKey);
        if (result != Win32Error.ERROR_SUCCESS && result != Win32Error.FWP_E_CALLOUT_NOT_FOUND)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmCalloutDeleteByKey0)}", result));
    }

    private void FwpmSubLayerAdd()
    {
        // All split-tunnel filters are placed in this sublayer. The weight sets its order relative
        // to other sublayers, and DeleteSublayerFilters identifies its own filters by this key.
        var subLayer = new FWPM_SUBLAYER0
        {
            subLayerKey = SubLayerKey,
            displayData = GetDisplayData("sublayer", ApplyName),
            weight = 1024
        };

        var result = FirewallMethods.FwpmSubLayerAdd0(_engine, in subLayer, SafeHGlobalBuffer.Null);
        // A sublayer that already exists is accepted as well as success.
        if (result != Win32Error.ERROR_SUCCESS && result != Win32Error.FWP_E_ALREADY_EXISTS)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmSubLayerAdd0)}", result));
    }

    private void FwpmProviderContextAdd()
    {
        // The context carries an ST_CALLOUT_DATA blob whose BestGateway comes from
        // Settings.InternetInterface. The blob buffer is kept in DisposeOnRelease for the lifetime
        // of this object.
        var providerContext = new FWPM_PROVIDER_CONTEXT1
        {
            displayData = GetDisplayData("context", ApplyName),
            providerContextKey = ProviderContextKey,
            type = FirewallProviderContextType.FWPM_GENERAL_CONTEXT,
            data = new FWPM_PROVIDER_CONTEXT1_UNION
            {
                dataBuffer = SplitTunnelingUtils.CreateByteBlob<ST_CALLOUT_DATA>((ref ST_CALLOUT_DATA calloutData) =>
                {
                    calloutData.BestGateway = Settings.InternetInterface.Ip4ToUInt32(false);
                }, DisposeOnRelease)
            }
        };

        var result = FirewallMethods.FwpmProviderContextAdd1(_engine, in providerContext, SafeHGlobalBuffer.Null,
            out _);
        if (result != Win32Error.ERROR_SUCCESS)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmProviderContextAdd1)}", result));
    }

    private void FwpmFilterAdd()
    {
        var filter = new FWPM_FILTER0
        {
            layerKey = LayerKey,
            displayData = GetDisplayData("filter", ApplyName),
            subLayerKey = SubLayerKey
        };

        // The filter hands matching traffic to the callout, and HasProviderContext with the
        // context key gives the callout the gateway data. The weight is the lowest UInt8 value
        // inside the sublayer.
        filter.weight.value.uint8 = 0;
        filter.weight.type = FirewallDataType.UInt8;
        filter.action.type = FirewallActionType.CalloutUnknown;
        filter.action.action.calloutKey = CalloutKey;
        filter.flags = FirewallFilterFlags.HasProviderContext;
        filter.context.providerContextKey = ProviderContextKey;

        AddComponent(ref filter);
        // Without a usable app or site there is no condition, and such a filter would take every
        // connection on the layer; none is added then.
        if (filter.numFilterConditions == 0)
            return;

        // The returned id is recorded in the shared history so FwpmFilterDeleteById can remove
        // this filter on the next TunnelDown.
        var result = FirewallMethods.FwpmFilterAdd0(_engine, in filter, SafeHGlobalBuffer.Null, out var filterId);
        if (result != Win32Error.ERROR_SUCCESS)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmFilterAdd0)}", result));

        _logger.Trace($"* Filter [{filterId}] [{filter.displayData.description}] has added");
        _historyFilters.Add(filterId);
    }

    private void FwpmCalloutAdd()
    {
        // The callout is registered on the same layer as the filter. UsesProviderContext lets it
        // receive the context that the filter references.
        var callout = new FWPM_CALLOUT0
        {
            calloutKey = CalloutKey,
            applicableLayer = LayerKey,
            flags = FirewallCalloutFlags.UsesProviderContext,
            displayData = GetDisplayData("callout", ApplyName)
        };

        var result = FirewallMethods.FwpmCalloutAdd0(_engine, callout, SafeHGlobalBuffer.Null, out _);


        if (result != Win32Error.ERROR_SUCCESS)
            _logger.Error(new SplitTunnelingException($"[ST] {nameof(FirewallMethods.FwpmCalloutAdd0)}", result));
    }

    /// <summary>
    /// Every object gets the product name, and its description combines the object kind with
    /// ApplyName, so the objects can be told apart in WFP listings.
    /// </summary>
    private static FWPM_DISPLAY_DATA0 GetDisplayData(string name, string applyTo)
    {
        return new FWPM_DISPLAY_DATA0
        {
            name = Constants.PRODUCTNAME,
            description = $"{Constants.PRODUCTNAME} spit tunneling {name} for {applyTo}"
        };
    }
}

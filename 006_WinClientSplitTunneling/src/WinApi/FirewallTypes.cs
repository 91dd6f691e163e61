/*
 * Mirrors the WFP enums, key GUIDs and structures that the FirewallMethods calls take or return.
 * Their field order and sizes follow the native definitions, so they can be passed by reference or
 * read straight out of WFP memory. The enums declare only some of the native values, with the
 * header's numbers. Unions are modeled with fields at offset zero, and the type field next to a
 * union says which member is live. Members that are native pointers (GUID pointers, condition
 * arrays, context data) are IntPtr, and the memory they point to must stay valid for the duration
 * of the call.
 */
using System.Runtime.InteropServices;

namespace WinClient.SplitTunneling.WinApi
{
    // Windows Filtering Platform types as fwptypes.h and fwpmtypes.h define them.

    public enum FirewallDataType
    {
        /// <summary>
        /// Selects the live FWP_VALUE0_UNION member: UInt8 reads uint8, UInt32 reads uint32, and
        /// ByteBlob reads byteBlob as a pointer to an FWP_BYTE_BLOB.
        /// </summary>
        UInt8 = 1,
        UInt32 = 3,
        ByteBlob = 12
    }

    public enum FirewallMatchType
    {
        Equal = 0
    }

    public enum FirewallActionType : uint
    {
        /// <summary>
        /// 0x4000 is the header's callout action flag, so a filter with this type names its callout
        /// through action.calloutKey.
        /// </summary>
        CalloutUnknown = 0x5 | 0x4000,
        /// <summary>
        /// Used as actionMask in an enum template, where it matches filters of every action type.
        /// </summary>
        All = 0xFFFFFFFF
    }

    [Flags]
    public enum FirewallFilterFlags : uint
    {
        /// <summary>
        /// Tells the engine to read context.providerContextKey instead of rawContext.
        /// </summary>
        HasProviderContext = 0x4
    }

    [Flags]
    public enum FirewallCalloutFlags : uint
    {
        /// <summary>
        /// Lets filters that call this callout carry a provider context.
        /// </summary>
        UsesProviderContext = 0x00020000
    }

    public enum FirewallProviderContextType
    {
        /// <summary>
        /// A context whose data is a plain byte blob, reached through
        /// FWPM_PROVIDER_CONTEXT1_UNION.dataBuffer.
        /// </summary>
        FWPM_GENERAL_CONTEXT = 8
    }

    public static class FirewallLayerGuids
    {
        /// <summary>
        /// Layer keys go in FWPM_FILTER0.layerKey and FWPM_CALLOUT0.applicableLayer.
        /// </summary>
        public static readonly Guid FWPM_LAYER_ALE_BIND_REDIRECT_V4 = new("66978cad-c704-42ac-86ac-7c1a231bd253");
        public static readonly Guid FWPM_LAYER_ALE_CONNECT_REDIRECT_V4 = new("c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3");
    }

    public static class FirewallConditionGuids
    {
        /// <summary>
        /// Condition keys go in FWPM_FILTER_CONDITION0.fieldKey; the app ID condition compares a
        /// ByteBlob value such as FwpmGetAppIdFromFileName0 returns.
        /// </summary>
        public static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
        public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_DISPLAY_DATA0
    {
        /// <summary>
        /// LPWStr fields are copied to native strings when the structure is marshaled, and
        /// Marshal.DestroyStructure frees them again.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public int size;
        public IntPtr data;

        /// <summary>
        /// Copies size bytes out of native memory; with size 0 it returns an empty array and never
        /// reads data, which may then be null.
        /// </summary>
        public byte[] ToArray()
        {
            var bytes = new byte[size];
            if (size > 0)
            {
                Marshal.Copy(data, bytes, 0, size);
            }

            return bytes;
        }
    }

    /// <summary>
    /// The value union of FWP_VALUE0 and FWP_CONDITION_VALUE0; every wider member is a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FWP_VALUE0_UNION
    {
        /// <summary>
        /// All members share offset 0, so the union is pointer-sized; in a 64-bit process,
        /// FWP_VALUE0 is then 16 bytes, with padding after type.
        /// </summary>
        [FieldOffset(0)]
        public byte uint8;
        [FieldOffset(0)]
        public uint uint32;
        [FieldOffset(0)]
        public IntPtr byteBlob;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_VALUE0
    {
        public FirewallDataType type;
        public FWP_VALUE0_UNION value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_CONDITION_VALUE0
    {
        public FirewallDataType type;
        public FWP_VALUE0_UNION value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FirewallMatchType matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct FWPM_ACTION0_UNION
    {
        /// <summary>
        /// The 16-byte Guid gives the union the native size; for callout actions the engine reads
        /// calloutKey.
        /// </summary>
        [FieldOffset(0)]
        public Guid calloutKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_ACTION0
    {
        public FirewallActionType type;
        public FWPM_ACTION0_UNION action;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct FWPM_FILTER0_UNION
    {
        [FieldOffset(0)]
        public ulong rawContext;
        /// <summary>
        /// Overlaps rawContext; the union is 16 bytes with 8-byte alignment, and the flags choose
        /// which member the engine reads.
        /// </summary>
        [FieldOffset(0)]
        public Guid providerContextKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FirewallFilterFlags flags;
        /// <summary>
        /// A GUID pointer; IntPtr.Zero means no provider.
        /// </summary>
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        /// <summary>
        /// Counts the FWPM_FILTER_CONDITION0 array at filterCondition, which stays owned by the
        /// caller.
        /// </summary>
        public int numFilterConditions;
        public IntPtr filterCondition;
        public FWPM_ACTION0 action;
        public FWPM_FILTER0_UNION context;
        public IntPtr reserved;
        /// <summary>
        /// filterId and effectiveWeight are filled in by the engine, as in filters read back
        /// through FwpmFilterEnum0; FwpmFilterAdd0 returns the new id in its out parameter.
        /// </summary>
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        /// <summary>
        /// A UINT16 weight that orders this sublayer against others in the same layer.
        /// </summary>
        public ushort weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_CALLOUT0
    {
        public Guid calloutKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public FirewallCalloutFlags flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid applicableLayer;
        /// <summary>
        /// Set by the engine; FwpmCalloutAdd0 also returns it in its out parameter.
        /// </summary>
        public uint calloutId;
    }

    /// <summary>
    /// The data union of FWPM_PROVIDER_CONTEXT1; every member is a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_PROVIDER_CONTEXT1_UNION
    {
        /// <summary>
        /// For FWPM_GENERAL_CONTEXT, points to an FWP_BYTE_BLOB that holds the context bytes.
        /// </summary>
        public IntPtr dataBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_PROVIDER_CONTEXT1
    {
        public Guid providerContextKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public FirewallProviderContextType type;
        public FWPM_PROVIDER_CONTEXT1_UNION data;
        /// <summary>
        /// Output only, like the id that FwpmProviderContextAdd1 returns.
        /// </summary>
        public ulong providerContextId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_ENUM_TEMPLATE0
    {
        /// <summary>
        /// Null pointer fields and zero conditions leave those criteria out, so they match any
        /// provider, provider context, condition set or callout.
        /// </summary>
        public IntPtr providerKey;
        public Guid layerKey;
        public uint enumType;
        public uint flags;
        public IntPtr providerContextTemplate;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public FirewallActionType actionMask;
        public IntPtr calloutKey;
    }
}

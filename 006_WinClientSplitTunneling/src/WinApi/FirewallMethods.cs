/*
 * Declares the Windows Filtering Platform management entry points and the handle types that own
 * what those calls hand back. Engine sessions live in SafeFwpmEngineHandle and are closed with
 * FwpmEngineClose0. Memory that WFP allocates for a result lives in SafeFwpmMemoryBuffer and is
 * freed with FwpmFreeMemory0. FwpTransaction ties these together: Begin opens a session and starts
 * a transaction, the caller passes Engine to the add, delete and enum calls, and Dispose commits
 * (unless Abort ran) and then closes the session. StructDispose<T> frees structures that a caller
 * marshaled into HGlobal memory for those calls.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WinClient.SplitTunneling.WinApi
{
    /// <summary>
    /// The Windows Filtering Platform management calls of fwpuclnt.dll (fwpmu.h).
    /// </summary>
    public static class FirewallMethods
    {
        private const string Fwpuclnt = "fwpuclnt.dll";
        /// <summary>
        /// Windows NT authentication for the RPC session to the filtering engine; it is the only
        /// authnService the wrapper overload passes.
        /// </summary>
        private const uint RPC_C_AUTHN_WINNT = 10;

        /// <summary>
        /// Kept private so callers go through the one-argument overload below; a null serverName
        /// opens the local engine.
        /// </summary>
        [DllImport(Fwpuclnt)]
        private static extern Win32Error FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity,
            IntPtr session, out SafeFwpmEngineHandle engineHandle);

        /// <summary>
        /// Takes a raw IntPtr because it is called from ReleaseHandle, while the SafeHandle itself
        /// is being released.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmEngineClose0(IntPtr engineHandle);

        /// <summary>
        /// Flags 0 asks for a read-write transaction; commit or abort must follow on the same
        /// engine handle.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmTransactionBegin0(SafeFwpmEngineHandle engineHandle, uint flags);

        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmTransactionCommit0(SafeFwpmEngineHandle engineHandle);

        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmTransactionAbort0(SafeFwpmEngineHandle engineHandle);

        /// <summary>
        /// The native call takes the address of the pointer, hence the ref.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern void FwpmFreeMemory0(ref IntPtr p);

        /// <summary>
        /// Unicode because the native call takes a wide file name; the app ID blob it returns is
        /// WFP memory, owned by the returned SafeFwpmMemoryBuffer.
        /// </summary>
        [DllImport(Fwpuclnt, CharSet = CharSet.Unicode)]
        public static extern Win32Error FwpmGetAppIdFromFileName0(string fileName, out SafeFwpmMemoryBuffer appId);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmCalloutGetByKey0(SafeFwpmEngineHandle engineHandle, in Guid key,
            out SafeFwpmMemoryBuffer callout);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmCalloutAdd0(SafeFwpmEngineHandle engineHandle, in FWPM_CALLOUT0 callout,
            SafeBuffer sd, out uint id);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmCalloutDeleteByKey0(SafeFwpmEngineHandle engineHandle, in Guid key);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmSubLayerAdd0(SafeFwpmEngineHandle engineHandle, in FWPM_SUBLAYER0 subLayer,
            SafeBuffer sd);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmSubLayerDeleteByKey0(SafeFwpmEngineHandle engineHandle, in Guid key);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmProviderContextAdd1(SafeFwpmEngineHandle engineHandle,
            in FWPM_PROVIDER_CONTEXT1 providerContext, SafeBuffer sd, out ulong id);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmProviderContextDeleteByKey0(SafeFwpmEngineHandle engineHandle, in Guid key);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmFilterAdd0(SafeFwpmEngineHandle engineHandle, in FWPM_FILTER0 filter,
            SafeBuffer sd, out ulong id);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmFilterDeleteById0(SafeFwpmEngineHandle engineHandle, ulong id);

        /// <summary>
        /// The raw enumHandle belongs to this engine session and is released with
        /// FwpmFilterDestroyEnumHandle0 on the same engine.
        /// </summary>
        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmFilterCreateEnumHandle0(SafeFwpmEngineHandle engineHandle,
            SafeBuffer enumTemplate, out IntPtr enumHandle);

        /// <summary>
        /// entries points to WFP memory holding numEntriesReturned pointers to FWPM_FILTER0; fewer
        /// entries than requested means the enumeration has ended.
        /// </summary>
        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmFilterEnum0(SafeFwpmEngineHandle engineHandle, IntPtr enumHandle,
            uint numEntriesRequested, out SafeFwpmMemoryBuffer entries, out uint numEntriesReturned);

        [DllImport(Fwpuclnt)]
        public static extern Win32Error FwpmFilterDestroyEnumHandle0(SafeFwpmEngineHandle engineHandle, IntPtr enumHandle);

        /// <summary>
        /// Opens a non-dynamic session, so the objects added stay after the engine is closed.
        /// </summary>
        internal static Win32Error FwpmEngineOpen0(out SafeFwpmEngineHandle engineHandle) =>
            FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out engineHandle);
    }

    public sealed class SafeFwpmEngineHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The marshaller needs a public parameterless constructor to create the handle for out
        /// parameters; true makes it own the handle.
        /// </summary>
        public SafeFwpmEngineHandle() : base(true)
        {
        }

        /// <summary>
        /// SafeHandle calls this only for a handle that is neither zero nor -1, so a failed open
        /// never reaches FwpmEngineClose0.
        /// </summary>
        protected override bool ReleaseHandle() =>
            FirewallMethods.FwpmEngineClose0(handle) == Win32Error.ERROR_SUCCESS;
    }

    /// <summary>
    /// Memory that WFP allocated for a result; freed with FwpmFreeMemory0.
    /// </summary>
    public sealed class SafeFwpmMemoryBuffer : SafeBuffer
    {
        public SafeFwpmMemoryBuffer() : base(true)
        {
        }

        /// <summary>
        /// SafeBuffer.ReadArray needs the buffer's length set with Initialize first; reading 3
        /// IntPtr entries from offset 0, for example, needs at least 3 * IntPtr.Size initialized
        /// bytes.
        /// </summary>
        public T[] ReadArray<T>(ulong byteOffset, int count) where T : struct
        {
            var result = new T[count];
            ReadArray(byteOffset, result, 0, count);
            return result;
        }

        protected override bool ReleaseHandle()
        {
            // The native call takes the pointer by reference, so a local copy is passed rather
            // than the handle field.
            var memory = handle;
            FirewallMethods.FwpmFreeMemory0(ref memory);
            return true;
        }
    }

    /// <summary>
    /// An engine session with an open transaction: Dispose commits it unless Abort was called, then
    /// closes the engine.
    /// </summary>
    public sealed class FwpTransaction : IDisposable
    {
        /// <summary>
        /// Once set, Dispose skips the commit, so the transaction ends aborted.
        /// </summary>
        private bool _aborted;

        private FwpTransaction(SafeFwpmEngineHandle engine, bool isValid)
        {
            Engine = engine;
            IsValid = isValid;
        }

        public SafeFwpmEngineHandle Engine { get; }

        public bool IsValid { get; }

        public static FwpTransaction Begin()
        {
            // && short-circuits, so no transaction begins when the open fails; the object is
            // returned either way and callers must check IsValid before using Engine.
            var isValid = FirewallMethods.FwpmEngineOpen0(out var engine) == Win32Error.ERROR_SUCCESS &&
                          FirewallMethods.FwpmTransactionBegin0(engine, 0) == Win32Error.ERROR_SUCCESS;
            return new FwpTransaction(engine, isValid);
        }

        public void Abort()
        {
            // Abort runs at most once and never on a session that failed to open; the abort result
            // is not checked.
            if (IsValid && !_aborted)
            {
                FirewallMethods.FwpmTransactionAbort0(Engine);
            }

            // Set even when IsValid is false, so a later Dispose still only closes the engine.
            _aborted = true;
        }

        public void Dispose()
        {
            if (IsValid && !_aborted)
            {
                // The commit result is not checked; any changes made inside the transaction take
                // effect only here.
                FirewallMethods.FwpmTransactionCommit0(Engine);
            }

            // Closed last because commit needs the open session; an engine that never opened holds
            // an invalid handle, which Dispose leaves alone.
            Engine.Dispose();
        }
    }

    /// <summary>
    /// Frees a structure that was copied to HGlobal memory.
    /// </summary>
    public sealed class StructDispose<T> : IDisposable where T : struct
    {
        /// <summary>
        /// Must come from Marshal.AllocHGlobal and hold a T written with StructureToPtr, since
        /// Dispose frees it that way.
        /// </summary>
        private IntPtr _pointer;

        public StructDispose(IntPtr pointer)
        {
            _pointer = pointer;
        }

        public void Dispose()
        {
            if (_pointer == IntPtr.Zero)
            {
                return;
            }

            // Frees what marshaling allocated for T's fields, such as LPWStr strings, while the
            // block is still readable; FreeHGlobal must come after.
            Marshal.DestroyStructure<T>(_pointer);
            Marshal.FreeHGlobal(_pointer);
            // Zeroing makes a second Dispose a no-op instead of a double free.
            _pointer = IntPtr.Zero;
        }
    }
}

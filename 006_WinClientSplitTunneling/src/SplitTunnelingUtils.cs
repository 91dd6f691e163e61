/*
 * Copies managed structs into unmanaged memory blocks for WFP calls and registers each block with
 * a caller-supplied DisposableList, so each block's lifetime follows that list rather than the
 * returned pointer.
 */
using System;
using System.Runtime.InteropServices;
using WinClient.SplitTunneling.WinApi;

namespace WinClient.SplitTunneling
{
    internal static class SplitTunnelingUtils
    {
        internal delegate void StructInitialize<TStruct>(ref TStruct data) where TStruct : struct;

        /// <summary>
        /// Starts from default(TStruct); a null setter leaves every field at its default.
        /// </summary>
        public static IntPtr CreateGlobal<TStruct>(StructInitialize<TStruct>? setter,
            DisposableList<IDisposable> disposeOnRelease) where TStruct : struct
        {
            var structure = new TStruct();
            if (setter is not null)
            {
                setter(ref structure);
            }

            return AllocGlobal<TStruct>(structure, disposeOnRelease);
        }

        public static IntPtr AllocGlobal<TStruct>(TStruct structure,
            DisposableList<IDisposable> disposeOnRelease) where TStruct : struct
        {
            var alloc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TStruct)));
            // Registered before the copy, so the block is tracked even if StructureToPtr throws;
            // false skips deleting old content, since the memory is freshly allocated.
            disposeOnRelease.Add(new StructDispose<TStruct>(alloc));
            Marshal.StructureToPtr(structure, alloc, false);
            return alloc;
        }

        public static IntPtr CreateByteBlob<TStruct>(StructInitialize<TStruct>? setter,
            DisposableList<IDisposable> disposeOnRelease) where TStruct : struct
        {
            // Makes two allocations, the struct data and then an FWP_BYTE_BLOB holding its size
            // and pointer; the returned pointer is the blob's, and both blocks are registered in
            // the list.
            var blob = new FWP_BYTE_BLOB
            {
                size = Marshal.SizeOf<TStruct>(),
                data = CreateGlobal(setter, disposeOnRelease)
            };

            var alloc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FWP_BYTE_BLOB)));
            disposeOnRelease.Add(new StructDispose<FWP_BYTE_BLOB>(alloc));
            Marshal.StructureToPtr(blob, alloc, false);
            return alloc;
        }
    }
}

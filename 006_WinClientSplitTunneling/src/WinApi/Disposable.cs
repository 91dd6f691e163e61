/*
 * Helpers for native resources that are released by scope. Wow64Redirect turns off WOW64 file
 * system redirection for the calling thread when created and restores it in Dispose, so a using
 * block bounds the change. DisposableList disposes all of its items once. SafeHandleList can move
 * its handles into a new list that then owns them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace WinClient.SplitTunneling.WinApi
{
    public class Wow64Redirect : IDisposable
    {
        private readonly IntPtr _redirectPtr = IntPtr.Zero;

        private Wow64Redirect()
        {
            NativeMethods.Wow64DisableWow64FsRedirection(ref _redirectPtr);
        }

        public static Wow64Redirect Block() => new();

        public void Dispose()
        {
            // Reverts only when the disable call stored a nonzero previous value.
            if (_redirectPtr != IntPtr.Zero)
            {
                NativeMethods.Wow64RevertWow64FsRedirection(_redirectPtr);
            }
        }
    }

    public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
    {
        private bool disposedValue;

        public DisposableList()
        {
        }

        public DisposableList(int capacity) : base(capacity)
        {
        }

        public DisposableList(IEnumerable<T> collection) : base(collection)
        {
        }

        public R AddResource<R>(R resource) where R : T
        {
            Add(resource);
            return resource;
        }

        public R AddResource<R>() where R : T, new()
        {
            return AddResource<R>(new());
        }

        [ReliabilityContract(Consistency.MayCorruptProcess, Cer.MayFail)]
        public T[] ToArrayAndClear()
        {
            // Ownership of the items passes to the caller, because after Clear this list no longer
            // disposes them.
            var buffer = ToArray();
            Clear();
            return buffer;
        }

        public void Dispose()
        {
            // Each item is disposed once, with null entries skipped; later calls do nothing, and
            // the items remain in the list.
            if (!disposedValue)
            {
                foreach (var item in this)
                {
                    item?.Dispose();
                }

                disposedValue = true;
            }
        }
    }

    public sealed class SafeHandleList : DisposableList<SafeHandle>
    {
        public SafeHandleList() { }

        public SafeHandleList(int capacity) : base(capacity) { }

        public SafeHandleList(IEnumerable<SafeHandle> collection) : base(collection) { }

        [ReliabilityContract(Consistency.MayCorruptProcess, Cer.MayFail)]
        public SafeHandleList DangerousMove()
                => new(ToArrayAndClear());
    }
}

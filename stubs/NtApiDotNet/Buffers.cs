// Stand-in for the NtApiDotNet library (not served by NuGet): only the unmanaged buffers that split
// tunnelling hands to the Windows Filtering Platform, held in HGlobal memory and freed on dispose.
using System;
using System.Runtime.InteropServices;

namespace NtApiDotNet
{
    public class SafeHGlobalBuffer : SafeBuffer
    {
        public SafeHGlobalBuffer(int length) : this(Marshal.AllocHGlobal(length), length, true)
        {
        }

        public SafeHGlobalBuffer(byte[] data) : this(data.Length)
        {
            Marshal.Copy(data, 0, handle, data.Length);
        }

        protected SafeHGlobalBuffer(IntPtr buffer, int length, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(buffer);
            Initialize((ulong)length);
        }

        /// <summary>
        /// A NULL pointer for optional arguments; it owns nothing.
        /// </summary>
        public static SafeHGlobalBuffer Null => new(IntPtr.Zero, 0, false);

        public int Length => (int)ByteLength;

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }

    public class SafeStructureInOutBuffer<T> : SafeHGlobalBuffer where T : new()
    {
        public SafeStructureInOutBuffer() : base(Marshal.SizeOf(typeof(T)))
        {
            Result = new T();
        }

        public T Result
        {
            get => (T)Marshal.PtrToStructure(handle, typeof(T));
            set => Marshal.StructureToPtr(value, handle, false);
        }
    }

    public static class BufferUtils
    {
        /// <summary>
        /// Copies the structures one after another into a new buffer, as a C array.
        /// </summary>
        public static SafeHGlobalBuffer ToBuffer<T>(this T[] value) where T : new()
        {
            var size = Marshal.SizeOf(typeof(T));
            var buffer = new SafeHGlobalBuffer(size * value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                Marshal.StructureToPtr(value[i], buffer.DangerousGetHandle() + i * size, false);
            }

            return buffer;
        }
    }
}

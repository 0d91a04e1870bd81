using System;
using System.Runtime.InteropServices;

/// <summary>Pins a buffer that holds secret bytes, so it can be wiped in place when it is no longer needed.</summary>
internal static class BufferGuard
{
    public static GuardedBuffer bmx(byte[] buffer)
    {
        return new GuardedBuffer(buffer);
    }

    public struct GuardedBuffer
    {
        private readonly byte[] buffer;
        private GCHandle handle;

        internal GuardedBuffer(byte[] buffer)
        {
            this.buffer = buffer;
            handle = buffer != null ? GCHandle.Alloc(buffer, GCHandleType.Pinned) : default(GCHandle);
        }

        /// <summary>Zeroes the buffer and unpins it. A default value does nothing.</summary>
        public void bnd()
        {
            if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
            if (handle.IsAllocated) handle.Free();
        }
    }
}

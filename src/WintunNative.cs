using System;
using System.Runtime.InteropServices;

/// <summary>
/// The entry points of wintun.dll, the Wintun virtual adapter's driver library (wintun.net's
/// documented C API). The library ships with the driver and is not part of this program.
/// </summary>
internal static class WintunNative
{
    private const string Library = "wintun.dll";

    [DllImport(Library, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr WintunCreateAdapter(string name, string tunnelType, IntPtr requestedGuid);

    [DllImport(Library, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr WintunOpenAdapter(string name);

    [DllImport(Library, SetLastError = true)]
    public static extern void WintunCloseAdapter(IntPtr adapter);

    [DllImport(Library, SetLastError = true)]
    public static extern void WintunGetAdapterLUID(IntPtr adapter, out ulong luid);

    [DllImport(Library, SetLastError = true)]
    public static extern IntPtr WintunStartSession(IntPtr adapter, uint capacity);

    [DllImport(Library, SetLastError = true)]
    public static extern void WintunEndSession(IntPtr session);

    [DllImport(Library, SetLastError = true)]
    public static extern IntPtr WintunGetReadWaitEvent(IntPtr session);

    [DllImport(Library, SetLastError = true)]
    public static extern IntPtr WintunReceivePacket(IntPtr session, out uint packetSize);

    [DllImport(Library, SetLastError = true)]
    public static extern void WintunReleaseReceivePacket(IntPtr session, IntPtr packet);

    [DllImport(Library, SetLastError = true)]
    public static extern IntPtr WintunAllocateSendPacket(IntPtr session, uint packetSize);

    [DllImport(Library, SetLastError = true)]
    public static extern void WintunSendPacket(IntPtr session, IntPtr packet);
}

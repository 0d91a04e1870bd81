using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;

internal sealed class JwtHeader
{
    private string _algorithm;
    private string _keyId;
    private string _tokenType;
    [JsonProperty("alg")]
    public string Algorithm
    {
        get
        {
            return this._algorithm;
        }
        set
        {
            this._algorithm = value;
        }
    }
    [JsonProperty("kid")]
    public string KeyId
    {
        get
        {
            return this._keyId;
        }
        set
        {
            this._keyId = value;
        }
    }
    [JsonProperty("typ")]
    public string TokenType
    {
        get
        {
            return this._tokenType;
        }
        set
        {
            this._tokenType = value;
        }
    }
}

/// <summary>
/// Owns one packet-tunnel adapter and its session, opened in the constructor and released by
/// Dispose.
/// </summary>
public sealed class PipeChannel : IDisposable
{
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr p0, uint p1);

    private IntPtr _adapter;
    private IntPtr _session;
    private IntPtr _readEvent;

    private readonly object _sendLock = new object();

    private int _disposed;

    private readonly string _pipeName;
    private readonly string _eventName;
    private ulong _adapterLuid;

    /// <summary>
    /// capacity is the session ring size passed to WintunStartSession. The default 4194304 is 4
    /// MiB.
    /// </summary>
    public PipeChannel(string pipeName, string eventName, uint capacity = 4194304u)
    {
        if (string.IsNullOrEmpty(pipeName))
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901920555));
        }
        if (string.IsNullOrEmpty(eventName))
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901920544));
        }
        _pipeName = pipeName;
        _eventName = eventName;
        // Any adapter already open under this name is looked up and its handle closed before a new
        // one is created.
        IntPtr existing = WintunNative.WintunOpenAdapter(pipeName);
        if (existing != IntPtr.Zero)
        {
            WintunNative.WintunCloseAdapter(existing);
        }
        _adapter = WintunNative.WintunCreateAdapter(pipeName, eventName, IntPtr.Zero);
        if (_adapter == IntPtr.Zero)
        {
            int Win32Error = Marshal.GetLastWin32Error();
            throw new Win32Exception(Win32Error, StringDecoder2.ResolveString(1901920573) + Win32Error + StringDecoder2.ResolveString(1901920598));
        }
        WintunNative.WintunGetAdapterLUID(_adapter, out var luid);
        SetAdapterLuid(luid);
        _session = WintunNative.WintunStartSession(_adapter, capacity);
        // If the session cannot start, the adapter is closed again, so a throwing constructor
        // leaves nothing open.
        if (_session == IntPtr.Zero)
        {
            int Win32Error2 = Marshal.GetLastWin32Error();
            WintunNative.WintunCloseAdapter(_adapter);
            _adapter = IntPtr.Zero;
            throw new Win32Exception(Win32Error2, StringDecoder2.ResolveString(1901922015) + Win32Error2 + StringDecoder2.ResolveString(1901982739));
        }
        _readEvent = WintunNative.WintunGetReadWaitEvent(_session);
    }

    public string GetPipeName()
    {
        return _pipeName;
    }

    public string GetEventName()
    {
        return _eventName;
    }

    public ulong GetCapacity()
    {
        return _adapterLuid;
    }

    private void SetAdapterLuid(ulong luid)
    {
        _adapterLuid = luid;
    }

    public bool IsClosed()
    {
        return _session == IntPtr.Zero;
    }

    public bool TryReceive(byte[] buffer, out int length, CancellationToken cancelToken)
    {
        length = 0;
        if (buffer == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901922033));
        }
        while (!cancelToken.IsCancellationRequested && _session != IntPtr.Zero)
        {
            IntPtr packet_buffer = WintunNative.WintunReceivePacket(_session, out var packetSize);
            if (packet_buffer != IntPtr.Zero)
            {
                int available = (int)packetSize;
                // A packet larger than the buffer is cut to the buffer length, and the rest is
                // lost.
                if (available > buffer.Length)
                {
                    available = buffer.Length;
                }
                Marshal.Copy(packet_buffer, buffer, 0, available);
                // Released right after copying, so the ring slot is freed before the caller sees
                // the data.
                WintunNative.WintunReleaseReceivePacket(_session, packet_buffer);
                length = available;
                return true;
            }
            int error = Marshal.GetLastWin32Error();
            // 259 means no packet is ready. The loop waits up to 100 ms on the read event, then
            // rechecks cancellation. A failed wait (0xFFFFFFFF) ends the receive.
            if (error == 259)
            {
                if (WaitForSingleObject(_readEvent, 100u) == uint.MaxValue)
                {
                    return false;
                }
            }
            else if (error == 38)
            {
                return false;
            }
        }
        return false;
    }

    public bool TrySend(byte[] data, int begin, int size)
    {
        if (data == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901921806));
        }
        // Written as begin > Length - size, so begin + size is never computed and cannot overflow.
        if (begin < 0 || size < 0 || begin > data.Length - size)
        {
            throw new ArgumentException(StringDecoder2.ResolveString(1901921819));
        }
        // An empty send succeeds without touching the session, even a closed one.
        if (size == 0)
        {
            return true;
        }
        if (_session == IntPtr.Zero)
        {
            return false;
        }
        // Allocating and sending stay paired under one lock when several threads send.
        lock (_sendLock)
        {
            IntPtr packet = WintunNative.WintunAllocateSendPacket(_session, (uint)size);
            // No slot in the ring, so the packet is dropped and the method reports false.
            if (packet == IntPtr.Zero)
            {
                return false;
            }
            Marshal.Copy(data, begin, packet, size);
            WintunNative.WintunSendPacket(_session, packet);
            return true;
        }
    }

    /// Calling this method multiple times will only work once.
    public void Dispose()
    {
        // The session is ended before the adapter that owns it is closed.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            IntPtr session = _session;
            _session = IntPtr.Zero;
            if (session != IntPtr.Zero)
            {
                WintunNative.WintunEndSession(session);
            }
            IntPtr adapter = _adapter;
            _adapter = IntPtr.Zero;
            if (adapter != IntPtr.Zero)
            {
                WintunNative.WintunCloseAdapter(adapter);
            }
        }
    }
}

/*
 * Holds a key identifier and its bytes. On disposal it zeroes the byte array in place and resets
 * the identifier to 0. The Interlocked exchange lets only the first Dispose call do this, even
 * when several threads call it at once.
 */
using System;
using System.Threading;

public sealed class SecureKey : IDisposable
{
    private ulong _keyId;
    private byte[] _keyBytes;
    private int _disposed;

    internal SecureKey(ulong keyId, byte[] keyBytes)
    {
        SetKeyId(keyId);
        SetKeyBytes(keyBytes);
    }

    public ulong GetKeyId()
    {
        return _keyId;
    }

    private void SetKeyId(ulong keyId)
    {
        _keyId = keyId;
    }

    public byte[] GetKeyBytes()
    {
        return _keyBytes;
    }

    private void SetKeyBytes(byte[] keyBytes)
    {
        _keyBytes = keyBytes;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        byte[] bytes = GetKeyBytes();
        SetKeyBytes(null);
        if (bytes != null)
            Array.Clear(bytes, 0, bytes.Length);

        SetKeyId(0ul);
    }
}

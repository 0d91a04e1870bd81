/*
 * Supplies a session exception type and a process-wide source of cryptographic random bytes. The
 * provider is created on first use or by Initialize, and Release disposes it; Reset swaps in a
 * fresh one.
 */
using System;
using System.IO.Ports;

public sealed class SessionException : Exception {
    public SessionException(string message) : base(message) { }
    public SessionException(string message, Exception inner) : base(message, inner) { }
}
public static class SecureRandom {
    static System.Security.Cryptography.RNGCryptoServiceProvider provider;

    public static void Initialize() {
        if (provider == null) { provider = new System.Security.Cryptography.RNGCryptoServiceProvider(); }
    }
    public static void Release() {
        if (provider == null) { return; }
        provider.Dispose();
        provider = null;
    }
    public static void Reset() {
        Release();
        Initialize();
    }
    public static void Fill(byte[] buffer) {
        Fill(buffer, buffer.Length);
    }
    /// <summary>
    /// Fills the first count bytes of buffer through a temporary array, so count must not exceed
    /// buffer.Length; a missing provider is created first.
    /// </summary>
    public static void Fill(byte[] buffer, int count) {
        if (provider == null) { Reset(); }
        try {
            var bytes = new byte[count];
            provider.GetBytes(bytes);
            Buffer.BlockCopy(bytes, 0, buffer, 0, count);
            return;
        }
        catch (Exception) {
            var bytes1 = new byte[count];
            provider.GetBytes(bytes1);
            Buffer.BlockCopy(bytes1, 0, buffer, 0, count);
            return;
        }
    }
}

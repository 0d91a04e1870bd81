/*
 * Hands a callback the plain bytes of a trimmed input string, decrypting it first only when it
 * looks like hex. Non-hex input is passed through as UTF-8 bytes. Hex input is decrypted with a
 * key and IV that LicenseValidator2.TryUseLicense hands to a delegate, and trailing zero bytes are
 * then stripped. In both paths the array is wrapped by BufferGuard.bmx before the callback runs
 * and released with bnd in a finally block, so the callback must finish with the bytes before it
 * returns.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// AES-CBC decryption of a hex-encoded configuration blob.
/// </summary>
internal static class SecureCipher
{
    public static void DecryptAndDeliver(string input, Action<byte[]> callback)
    {
        Action<byte[]> handler = callback;
        if (string.IsNullOrEmpty(input))
        {
            throw new ArgumentException(StringDecoder2.ResolveString(1901896707), StringDecoder2.ResolveString(1901896738));
        }
        if (handler == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901896767));
        }
        string text = input.Trim();
        // Text that fails the hex test is delivered as UTF-8 without decryption; for example, 31
        // hex characters, or hex with a space in the middle (Trim only removes the ends).
        if (!IsHexString(text))
        {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(text);
            BufferGuard.GuardedBuffer guard;
            guard = default(BufferGuard.GuardedBuffer);
            try
            {
                guard = BufferGuard.bmx(plain);
                handler(plain);
                return;
            }
            finally
            {
                guard.bnd();
            }
        }
        // Only a false return from TryUseLicense throws here; the callback runs in this path only
        // if TryUseLicense invokes the delegate.
        if (!LicenseValidator2.TryUseLicense(delegate (byte[] key, byte[] iv)
        {
            byte[] decrypted = null;
            BufferGuard.GuardedBuffer decryptedGuard;
            decryptedGuard = default(BufferGuard.GuardedBuffer);
            try
            {
                decrypted = Decrypt(text, key, iv);
                decryptedGuard = BufferGuard.bmx(decrypted);
                handler(decrypted);
            }
            finally
            {
                decryptedGuard.bnd();
            }
        }))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901896756));
        }
    }
    /// <summary>
    /// Accepts only even-length strings of at least 32 hex digits, which is 16 bytes, one 128-bit
    /// block; anything shorter or odd-length takes the pass-through path.
    /// </summary>
    private static bool IsHexString(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        if (text.Length % 2 != 0)
        {
            return false;
        }
        if (text.Length < 32)
        {
            return false;
        }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!isHex)
            {
                return false;
            }
        }
        return true;
    }
    private static byte[] Decrypt(string hex, byte[] key, byte[] iv)
    {
        byte[] cipherBytes = HexToBytes(hex);
        using RijndaelManaged aes = new RijndaelManaged();
        // Zero padding is why trailing zeros are trimmed below; genuine trailing zero bytes in the
        // plaintext are removed as well.
        aes.Padding = PaddingMode.Zeros;
        aes.Mode = CipherMode.CBC;
        // BlockSize 128 requires a 16-byte iv, while assigning Key afterwards lets the key's own
        // valid length, 16, 24 or 32 bytes, set the actual key size.
        aes.KeySize = 128;
        aes.BlockSize = 128;
        aes.Key = key;
        aes.IV = iv;
        using ICryptoTransform decryptor = aes.CreateDecryptor(key, iv);
        using System.IO.MemoryStream input = new System.IO.MemoryStream(cipherBytes);
        using CryptoStream cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
        using System.IO.MemoryStream output = new System.IO.MemoryStream();
        byte[] buffer = new byte[256];
        int read;
        while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
        }

        Array.Clear(buffer, 0, buffer.Length);
        byte[] decrypted = output.ToArray();
        int trailingZeros = 0;
        // Counts zeros from the end, e.g. bytes 41 42 00 00 give trailingZeros 2 and a result of
        // 41 42; an all-zero output becomes an empty array.
        for (int i = decrypted.Length - 1; i >= 0; i--)
        {
            if (decrypted[i] != 0)
            {
                break;
            }
            trailingZeros++;
        }

        if (trailingZeros == 0)
        {
            return decrypted;
        }

        byte[] trimmed = new byte[decrypted.Length - trailingZeros];
        Buffer.BlockCopy(decrypted, 0, trimmed, 0, trimmed.Length);
        Array.Clear(decrypted, 0, decrypted.Length);
        return trimmed;
    }
    /// <summary>
    /// Checks again for null, for empty text after trimming, for odd length and for each character,
    /// reporting a bad character's code, index and a preview of at most 30 characters.
    /// </summary>
    private static byte[] HexToBytes(string hex)
    {
        if (hex == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901897139));
        }
        hex = hex.Trim();
        if (hex.Length == 0)
        {
            throw new ArgumentException(StringDecoder2.ResolveString(1901897160), StringDecoder2.ResolveString(1901897187));
        }
        if (hex.Length % 2 != 0)
        {
            throw new ArgumentException(string.Format(StringDecoder2.ResolveString(1901897208), hex.Length) + StringDecoder2.ResolveString(1901897031), StringDecoder2.ResolveString(1901898326));
        }
        for (int i = 0; i < hex.Length; i++)
        {
            char c = hex[i];
            bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (isHex)
            {
                continue;
            }
            string preview = hex.Length > 30 ? hex.Substring(0, 30) + StringDecoder2.ResolveString(1901970572) : hex;
            throw new ArgumentException(string.Format(StringDecoder2.ResolveString(1901898339), c, (int)c, i) + 
                StringDecoder2.ResolveString(1901898500) + preview + StringDecoder2.ResolveString(1901898539), StringDecoder2.ResolveString(1901897924));
        }
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }
    private sealed class CipherPayload
    {
        public string Payload;
        public Action<byte[]> Callback;
    }
}

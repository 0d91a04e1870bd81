/*
 * Decrypts hex-encoded AES-256-CBC strings, deriving the key and IV with SHA-256 from a secret
 * read from SecretVault. Input that does not qualify, or any failure along the way, returns the
 * trimmed input unchanged, so callers always get a string back. Derived key material is cleared in
 * finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// giai ma noi bo cho chuoi da ma hoa theo thiet bi
internal static class SecretDecryptor
{
    public static string Decrypt(string encryptedValue)
    {
        // Null or whitespace input is returned as-is, without trimming.
        if (string.IsNullOrWhiteSpace(encryptedValue)) return encryptedValue;
        string value = encryptedValue.Trim();
        // Values starting with either resolved prefix are passed through without decryption.
        if (value.StartsWith(StringDecoder2.ResolveString(1901977894)) ||
            value.StartsWith(StringDecoder2.ResolveString(1901978197)))
            return value;
        // Non-hex text is treated as already plain.
        if (!IsHex(value)) return value;

        string secret;
        try
        {
            secret = SecretVault.GetValue();
        }
        catch
        {
            return value;
        }
        if (string.IsNullOrEmpty(secret)) return value;

        byte[] seed = Encoding.UTF8.GetBytes(secret);
        byte[] key = null;
        byte[] iv = null;
        try
        {
            // The same seed with different labels gives independent outputs: 32 bytes for the
            // AES-256 key and 16 bytes for the IV.
            key = DeriveKey(seed, StringDecoder2.ResolveString(1901898100), 32);
            iv = DeriveKey(seed, StringDecoder2.ResolveString(1901899412), 16);
            using (AesManaged aes = new AesManaged
            {
                Key = key,
                IV = iv,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            })
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            using (MemoryStream ms = new MemoryStream(HexToBytes(value)))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(cs, Encoding.UTF8))
                return reader.ReadToEnd();
        }
        catch (Exception)
        {
            // A wrong secret or corrupted data usually fails the PKCS7 padding check. That failure
            // lands here and returns the hex input.
            return value;
        }
        finally
        {
            Array.Clear(seed, 0, seed.Length);
            if (key != null) Array.Clear(key, 0, key.Length);
            if (iv != null) Array.Clear(iv, 0, iv.Length);
        }
    }
    private static byte[] DeriveKey(byte[] seed, string label, int length)
    {
        byte[] labelBytes = Encoding.UTF8.GetBytes(label);
        byte[] input = new byte[seed.Length + labelBytes.Length];
        Buffer.BlockCopy(seed, 0, input, 0, seed.Length);
        Buffer.BlockCopy(labelBytes, 0, input, seed.Length, labelBytes.Length);
        try
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(input);
                // Length 32 returns the whole hash. Length 16 copies the first 16 bytes and then
                // clears the full hash.
                if (length == hash.Length) return hash;
                byte[] result = new byte[length];
                Buffer.BlockCopy(hash, 0, result, 0, length);
                Array.Clear(hash, 0, hash.Length);
                return result;
            }
        }
        finally
        {
            Array.Clear(input, 0, input.Length);
        }
    }
    private static bool IsHex(string s)
    {
        // At least 32 characters with even length means at least 16 bytes, one AES block. For
        // example, a 30-character hex string is rejected.
        if (s.Length < 32 || s.Length % 2 != 0) return false;
        foreach (char ch in s)
        {
            if (ch < '0' || ch > '9')
                if (ch < 'a' || ch > 'f')
                    if (ch < 'A' || ch > 'F') return false;
        }
        return true;
    }
    private static byte[] HexToBytes(string hex)
    {
        byte[] result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return result;
    }
}

/*
 * Rebuilds a short UTF-8 string on each call by XOR-ing every stored byte with the key byte at the
 * same index; both arrays hold four bytes.
 */
using System.Text;

internal static class XorStringDecoder2
{
    private static readonly byte[] encoded = new byte[]
    {
        58, 177, 117, 177
    };

    private static readonly byte[] key = new byte[]
    {
        87, 216, 69, 131
    };

    internal static string DecodeString()
    {
        byte[] decoded = new byte[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
        {
            decoded[i] = (byte)(encoded[i] ^ key[i]);
        }
        return Encoding.UTF8.GetString(decoded);
    }
}

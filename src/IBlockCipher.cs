/// <summary>
/// A relay cipher: whole datagrams are sealed with a fresh IV in front (EncryptFinal) and opened
/// from one (DecryptFinal).
/// </summary>
public interface IBlockCipher
{
    void EncryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength);

    void DecryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength);
}

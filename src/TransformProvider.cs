/*
 * Abstract base for a block transform that keeps a primary name, a secondary name and a block
 * size. Subclasses supply block-wise and final encryption and decryption that write into a
 * caller-given buffer and report the bytes written, plus disposal.
 */
using System;

public abstract class TransformProvider : IBlockCipher, IDisposable
{
    protected string primaryName;
    protected string secondaryName;
    /// <summary>
    /// It stays -1 until SetBlockSize is called. Nothing here checks the value.
    /// </summary>
    private int blockSize = -1;

    protected TransformProvider(string primaryName, string secondaryName)
    {
        this.primaryName = primaryName;
        this.secondaryName = secondaryName;
    }

    public abstract void EncryptBlock(byte[] input, int inputLength, byte[] output, out int outputLength);

    public abstract void DecryptBlock(byte[] input, int inputLength, byte[] output, out int outputLength);

    public abstract void EncryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength);

    public abstract void DecryptFinal(byte[] input, int inputLength, byte[] output, out int outputLength);

    public abstract void Dispose();

    public int GetBlockSize()
    {
        return blockSize;
    }

    public void SetBlockSize(int value)
    {
        blockSize = value;
    }
}

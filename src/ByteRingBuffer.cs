using System;

/// <summary>A fixed-size byte queue: bytes are written at the tail and read or dropped from the head.</summary>
public sealed class ByteRingBuffer
{
    private readonly byte[] buffer;
    private int head;
    private int count;

    public ByteRingBuffer(int capacity)
    {
        buffer = new byte[capacity];
    }

    public int Count()
    {
        return count;
    }

    /// <summary>Appends bytes; more than the free space throws InvalidOperationException.</summary>
    public void Write(byte[] data, int offset, int length)
    {
        if (length > buffer.Length - count)
        {
            throw new InvalidOperationException("The buffer is full.");
        }
        for (int i = 0; i < length; i++)
        {
            buffer[(head + count + i) % buffer.Length] = data[offset + i];
        }
        count += length;
    }

    /// <summary>Copies the queued bytes without removing them.</summary>
    public byte[] ToArray()
    {
        byte[] result = new byte[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = buffer[(head + i) % buffer.Length];
        }
        return result;
    }

    /// <summary>Removes and returns the first length bytes (all of them when fewer are queued).</summary>
    public byte[] ReadBytes(int length)
    {
        byte[] result = ToArray();
        if (length < result.Length)
        {
            Array.Resize(ref result, length);
        }
        Discard(result.Length);
        return result;
    }

    public void Discard(int length)
    {
        length = Math.Min(length, count);
        head = (head + length) % buffer.Length;
        count -= length;
    }
}

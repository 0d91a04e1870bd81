using System.IO;
using System.IO.Compression;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>The payload encryption of the virtual-LAN session and its file transfers.</summary>
internal static class PayloadCipher
{
	/// <summary>Frames between peers are sealed (deflated when that is shorter, then encrypted) whenever a session key exists.</summary>
	public static bool CompressionRequested = true;

	/// <summary>
	/// Seals a frame under the sender's session and sequence: a flag byte (1 deflated, 0 as is) and
	/// the encrypted body. Null when the result would not fit a data frame.
	/// </summary>
	public static byte[] Seal(byte[] data, int length, byte[] key, ushort sessionId, uint sequence, out int sealedLength)
	{
		byte[] body;
		using (MemoryStream packed = new MemoryStream())
		{
			using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress, true))
			{
				deflate.Write(data, 0, length);
			}
			bool shorter = packed.Length < length;
			body = new byte[1 + (shorter ? (int)packed.Length : length)];
			body[0] = shorter ? (byte)1 : (byte)0;
			System.Buffer.BlockCopy(shorter ? packed.GetBuffer() : data, 0, body, 1, body.Length - 1);
		}
		sealedLength = body.Length;
		if (sealedLength > FrameCodec.MaxPayload)
		{
			return null;
		}
		ApplyKeystream(key, BuildHeader(sessionId, sequence, 0, 0), body, 1, body.Length - 1);
		return body;
	}

	/// <summary>Opens what Seal made; false when it can't be read.</summary>
	public static bool Open(byte[] buffer, int offset, int length, byte[] key, ushort sessionId, uint sequence, out byte[] frame, out int frameLength)
	{
		frame = null;
		frameLength = 0;
		if (length < 1)
		{
			return false;
		}
		byte[] body = new byte[length - 1];
		System.Buffer.BlockCopy(buffer, offset + 1, body, 0, body.Length);
		ApplyKeystream(key, BuildHeader(sessionId, sequence, 0, 0), body, 0, body.Length);
		if (buffer[offset] == 0)
		{
			frame = body;
			frameLength = body.Length;
			return true;
		}
		try
		{
			using (DeflateStream inflate = new DeflateStream(new MemoryStream(body), CompressionMode.Decompress))
			using (MemoryStream plain = new MemoryStream())
			{
				inflate.CopyTo(plain);
				frame = plain.ToArray();
				frameLength = frame.Length;
				return true;
			}
		}
		catch (InvalidDataException)
		{
			return false;
		}
	}

	/// <summary>The 12-byte nonce of one file chunk: sender's session, job id, file index and offset, big-endian.</summary>
	public static byte[] BuildHeader(ushort sessionId, uint jobId, ushort fileIndex, uint offset)
	{
		byte[] header = new byte[12];
		FrameCodec.WriteUInt16(header, 0, sessionId);
		FrameCodec.WriteUInt32(header, 2, jobId);
		FrameCodec.WriteUInt16(header, 6, fileIndex);
		FrameCodec.WriteUInt32(header, 8, offset);
		return header;
	}

	/// <summary>XORs data[offset..offset+length) in place with the AES-CTR keystream of key under the 12-byte nonce.</summary>
	public static void ApplyKeystream(byte[] key, byte[] nonce, byte[] data, int offset, int length)
	{
		byte[] iv = new byte[16];
		System.Buffer.BlockCopy(nonce, 0, iv, 0, 12);
		SicBlockCipher cipher = new SicBlockCipher(new AesEngine());
		cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
		byte[] block = new byte[16];
		byte[] counter = new byte[16];
		for (int done = 0; done < length; done += 16)
		{
			cipher.ProcessBlock(counter, 0, block, 0);
			int n = System.Math.Min(16, length - done);
			for (int i = 0; i < n; i++)
			{
				data[offset + done + i] ^= block[i];
			}
		}
	}
}

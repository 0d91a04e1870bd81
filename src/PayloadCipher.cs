using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>The payload encryption of the virtual-LAN session and its file transfers.</summary>
internal static class PayloadCipher
{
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

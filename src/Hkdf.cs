/*
 * Derives per-session symmetric keys from a shared secret and provides the AES and HMAC-SHA256
 * primitives, all built on BouncyCastle. DeriveSession extracts a pseudorandom key with HmacSha256
 * keyed by DerivationSalt, expands it through ExpandLabel into a 32-byte session secret, then
 * expands that into a 16-byte key, a 12-byte nonce and a 16-byte MAC key. ExpandLabel packs the
 * info bytes that HkdfExpand feeds into its HMAC chain.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

public static class Hkdf
{
	// QUIC version 1's initial salt (RFC 9001, section 5.2).
	public static readonly byte[] DerivationSalt = new byte[20]
	{
		0x38, 0x76, 0x2c, 0xf7, 0xf5, 0x59, 0x34, 0xb3, 0x4d, 0x17,
		0x9a, 0xe6, 0xa4, 0xc8, 0x0c, 0xad, 0xcc, 0xbb, 0x7f, 0x0a
	};

	public static SessionKeys DeriveSession(byte[] secret)
	{
		if (secret == null)
		{
			throw new ArgumentNullException(StringDecoder2.ResolveString(1901921397));
		}
		// The salt is the HMAC key and the secret is the data, giving a 32-byte pseudorandom key;
		// each label then draws an independent output from the same session secret.
		byte[] sessionSecret = ExpandLabel(HmacSha256(DerivationSalt, secret), StringDecoder2.ResolveString(1901921666), new byte[0], 32);
		byte[] key = ExpandLabel(sessionSecret, StringDecoder2.ResolveString(1901921682), new byte[0], 16);
		byte[] nonce = ExpandLabel(sessionSecret, StringDecoder2.ResolveString(1901921699), new byte[0], 12);
		byte[] macKey = ExpandLabel(sessionSecret, StringDecoder2.ResolveString(1901921725), new byte[0], 16);
		SessionKeys keys = new SessionKeys();
		keys.SetKey(key);
		keys.SetNonce(nonce);
		keys.SetMacKey(macKey);
		return keys;
	}

	/// <summary>
	/// Encrypts exactly one 16-byte block with a 16-byte key using bare AES, with no mode and no
	/// padding.
	/// </summary>
	public static byte[] EncryptBlock(byte[] key, byte[] block)
	{
		if (key == null || key.Length != 16)
		{
			throw new ArgumentException(StringDecoder2.ResolveString(1901921743));
		}
		if (block == null || block.Length != 16)
		{
			throw new ArgumentException(StringDecoder2.ResolveString(1901921748));
		}
		AesEngine engine = new AesEngine();
		engine.Init(forEncryption: true, new KeyParameter(key));
		byte[] output = new byte[16];
		engine.ProcessBlock(block, 0, output, 0);
		return output;
	}

	/// <summary>
	/// AES-GCM decryption with a 128-bit tag; DoFinal checks the tag and throws on a mismatch, so
	/// tampered input returns no plaintext. GetOutputSize already subtracts the tag, so 48 bytes of
	/// ciphertext reserve 32, and the trim runs only if fewer bytes were written.
	/// </summary>
	public static byte[] DecryptGcm(byte[] key, byte[] nonce, byte[] associatedData, byte[] ciphertext)
	{
		GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
		AeadParameters parameters = new AeadParameters(new KeyParameter(key), 128, nonce, associatedData);
		cipher.Init(forEncryption: false, parameters);
		byte[] output = new byte[cipher.GetOutputSize(ciphertext.Length)];
		int length = cipher.ProcessBytes(ciphertext, 0, ciphertext.Length, output, 0);
		length += cipher.DoFinal(output, length);
		if (length != output.Length)
		{
			byte[] trimmed = new byte[length];
			Buffer.BlockCopy(output, 0, trimmed, 0, length);
			return trimmed;
		}
		return output;
	}

	public static byte[] HmacSha256(byte[] key, byte[] data)
	{
		if (key == null)
		{
			key = new byte[32];
		}
		HMac mac = new HMac(new Sha256Digest());
		mac.Init(new KeyParameter(key));
		mac.BlockUpdate(data, 0, data.Length);
		byte[] result = new byte[mac.GetMacSize()];
		mac.DoFinal(result, 0);
		return result;
	}

	/// <summary>
	/// Each block is the HMAC under prk of the previous block, then info, then a one-byte counter;
	/// the blocks are joined and cut to length. For length 40 with a 32-byte MAC, blockCount is 2
	/// and only 8 bytes of the second block are kept; more than 255 blocks (8160 bytes) is refused
	/// because the counter is one byte.
	/// </summary>
	public static byte[] HkdfExpand(byte[] prk, byte[] info, int length)
	{
		HMac mac = new HMac(new Sha256Digest());
		int macSize = mac.GetMacSize();
		int blockCount = (length + macSize - 1) / macSize;
		if (blockCount > 255)
		{
			throw new ArgumentException(StringDecoder2.ResolveString(1901921782));
		}
		byte[] okm = new byte[length];
		byte[] array = new byte[0];
		int num = 0;
		for (int i = 1; i <= blockCount; i++)
		{
			mac.Init(new KeyParameter(prk));
			mac.BlockUpdate(array, 0, array.Length);
			mac.BlockUpdate(info, 0, info.Length);
			mac.Update((byte)i);
			array = new byte[macSize];
			mac.DoFinal(array, 0);
			int num2 = Math.Min(macSize, length - num);
			Buffer.BlockCopy(array, 0, okm, num, num2);
			num += num2;
		}
		return okm;
	}

	/// <summary>
	/// Builds the info as the output length in two big-endian bytes (32 becomes 0x00 0x20), a
	/// one-byte label length, the prefixed label in ASCII, a one-byte context length and the
	/// context, then expands.
	/// </summary>
	public static byte[] ExpandLabel(byte[] secret, string label, byte[] context, int length)
	{
		string fullLabel = StringDecoder2.ResolveString(1901921560) + label;
		byte[] array = System.Text.Encoding.ASCII.GetBytes(fullLabel);
		byte[] array2 = new byte[3 + array.Length + 1 + context.Length];
		int num = 0;
		array2[num++] = (byte)(length >> 8);
		array2[num++] = (byte)length;
		array2[num++] = (byte)array.Length;
		Buffer.BlockCopy(array, 0, array2, num, array.Length);
		num += array.Length;
		array2[num++] = (byte)context.Length;
		Buffer.BlockCopy(context, 0, array2, num, context.Length);
		return HkdfExpand(secret, array2, length);
	}

	/// <summary>
	/// Holds the three derived arrays; each setter keeps the given reference without copying it.
	/// </summary>
	public sealed class SessionKeys
	{
		private byte[] key;

		private byte[] nonce;

		private byte[] macKey;

		public byte[] GetKey()
		{
			return key;
		}

		public void SetKey(byte[] value)
		{
			key = value;
		}

		public byte[] GetNonce()
		{
			return nonce;
		}

		public void SetNonce(byte[] value)
		{
			nonce = value;
		}

		public byte[] GetMacKey()
		{
			return macKey;
		}

		public void SetMacKey(byte[] value)
		{
			macKey = value;
		}
	}
}

/*
 * Exposes native authenticated-encryption and stream-cipher entry points from a bundled DLL. The
 * static constructor runs before any member is used: it writes the embedded library matching the
 * process bitness to a path and loads it, so the P/Invoke declarations resolve to that file. The
 * AEAD calls take output, message, associated data, public nonce and key buffers with their
 * lengths, and write the produced length through the ref argument.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

public static class NativeCrypto
{
	private static bool isLoaded;

	private static readonly object syncRoot;

	private static bool isInitialized;

	[DllImport("Kernel32.dll")]
	private static extern IntPtr LoadLibrary(string lpFileName);

	[DllImport("libvietpncrypto.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern int sodium_init();

	[DllImport("libvietpncrypto.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern int crypto_aead_aes256gcm_is_available();

	[DllImport("libvietpncrypto.dll", EntryPoint = "sodium_increment", CallingConvention = CallingConvention.Cdecl)]
	public static extern int SodiumIncrement(byte[] nonce, int nlen);

	/// <summary>
	/// c needs room for the message plus the authentication tag; clen receives the number of bytes
	/// written.
	/// </summary>
	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_aead_chacha20poly1305_ietf_encrypt", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoAeadChacha20poly1305IetfEncrypt(byte[] c, ref ulong clen, byte[] m, ulong mlen, byte[] ad, ulong adlen, byte[] nsec, byte[] npub, byte[] k);

	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_aead_chacha20poly1305_ietf_decrypt", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoAeadChacha20poly1305IetfDecrypt(byte[] m, ref ulong mlen, byte[] nsec, byte[] c, ulong clen, byte[] ad, ulong adlen, byte[] npub, byte[] k);

	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_aead_aes256gcm_encrypt", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoAeadAes256gcmEncrypt(byte[] c, ref ulong clen, byte[] m, ulong mlen, byte[] ad, ulong adlen, byte[] nsec, byte[] npub, byte[] k);

	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_aead_aes256gcm_decrypt", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoAeadAes256gcmDecrypt(byte[] m, ref ulong mlen, byte[] nsec, byte[] c, ulong clen, byte[] ad, ulong adlen, byte[] npub, byte[] k);

	/// <summary>
	/// The _ic variants take an initial block counter; the IETF ChaCha20 variant takes it as 32
	/// bits, the others as 64 bits.
	/// </summary>
	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_stream_salsa20_xor_ic", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoStreamSalsa20XorIc(byte[] c, byte[] m, ulong mlen, byte[] n, ulong ic, byte[] k);

	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_stream_chacha20_xor_ic", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoStreamChacha20XorIc(byte[] c, byte[] m, ulong mlen, byte[] n, ulong ic, byte[] k);

	[DllImport("libvietpncrypto.dll", EntryPoint = "crypto_stream_chacha20_ietf_xor_ic", CallingConvention = CallingConvention.Cdecl)]
	public static extern int CryptoStreamChacha20IetfXorIc(byte[] c, byte[] m, ulong mlen, byte[] n, uint ic, byte[] k);

	static NativeCrypto()
	{
		isLoaded = false;
		syncRoot = new object();
		isInitialized = false;
		string text = EndpointConfig.GetPath(StringDecoder2.ResolveString(1901981085));
		try
		{
			// The embedded image is chosen by bitness, because a 32-bit process cannot load a
			// 64-bit DLL.
			FileHelper.DecompressTo(text, Environment.Is64BitProcess ? AppResources.GetByteArray3() : AppResources.GetByteArray2());
		}
		catch (IOException)
		{
		}
		catch (Exception ex)
		{
			// An IOException is ignored and other errors are logged; in both cases loading is
			// still attempted from whatever file is at the path.
			Logger.LogSocketException(ex);
		}
		// Loading by full path first lets the DllImport declarations, which name only a file, bind
		// to this module once it is in the process.
		LoadLibrary(text);
	}

	public static bool IsInitialized()
	{
		return isInitialized;
	}

	private static void SetInitialized(bool value)
	{
		isInitialized = value;
	}
}

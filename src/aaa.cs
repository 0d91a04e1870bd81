/*
 * Reassembles eight four-character fragments into a 32-character value, checks its SHA-256 hex
 * digest against an expected string, and keeps it only as AES-CBC ciphertext under a random
 * per-process key that is decrypted on each request. Separately resolves image names to frozen WPF
 * image sources by trying embedded resource bitmaps, then formatted URIs, then files under a set
 * of search directories, caching each outcome by name. Both classes set up their shared static
 * state lazily under locks on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class SecretVault : Object
{
	private static string cipherText;
	private static byte[] key;
	/// <summary>
	/// A permutation of 0..7: the first fragment appended is array[5] and the last is array[4].
	/// </summary>
	private static readonly Int32[] fragmentOrder = new Int32[] { 5, 7, 2, 6, 1, 0, 3, 4 };
	private static readonly Object syncRoot = new Object();

	/// <summary>
	/// Holding the lock across both setup and decryption keeps Initialize from running twice. If
	/// Initialize throws, cipherText stays null and the next call retries it. Every call returns a
	/// freshly decrypted string.
	/// </summary>
	internal static String GetValue()
	{
		lock (syncRoot)
		{
			if (cipherText == null)
				Initialize();
			return Decrypt();
		}
	}

	private static void Initialize()
	{
		String[] array = new String[8] {
			Base64XorDecoder.DecodeText(),
			TextBuilder.BuildText(),
			XorStringDecoder2.DecodeString(),
			StringDecoder.DecodeText(),
			KeyFragmentProviderXq.klq(),
			KeyFragmentProviderQa.iay(),
			TextComposer.ComposeReversedText(),
			XorStringDecoder.Decode()
		};
		Int32 num;
		for (num = 0; num < 8; num++)
		{
			// The offending fragment is named by letter, (Char)(65 + num): index 0 gives 'A' and
			// index 7 gives 'H'. A null fragment is reported with length -1.
			if (array[num] == null || array[num].Length != 4)
				throw new InvalidOperationException(String.Format(StringDecoder2.ResolveString(1901897937), (Char)(65 + num)) + String.Format(StringDecoder2.ResolveString(1901897733), (array[num] == null ? -1 : array[num].Length)));
		}
		Int32 num2;
		Int32 num3 = 8;
		StringBuilder stringBuilder = new StringBuilder(32);
		for (num2 = 0; num2 < num3; num2++)
		{
			stringBuilder.Append(array[fragmentOrder[num2]]);
		}
		String text2 = stringBuilder.ToString();
		// Eight fragments of four characters each must give 32 characters. This check is reached
		// only after every fragment has passed the length test above.
		if (text2.Length != 32)
			throw new InvalidOperationException(String.Format(StringDecoder2.ResolveString(1901897786), (Int32)text2.Length));
		String text3 = ComputeSha256Hex(text2);
		Byte[] hashBytes = Encoding.ASCII.GetBytes(text3);
		String expectedHash = StringDecoder2.ResolveString(1901897855);
		// Both sides are compared as ASCII bytes, so the digest text must match the expected
		// string exactly, including letter case and length.
		if (!FixedTimeEquals(hashBytes, Encoding.ASCII.GetBytes(expectedHash)))
			throw new InvalidOperationException(StringDecoder2.ResolveString(1901898160));
		// Only the ciphertext and the key stay in static fields. The plain value is encrypted and
		// not stored.
		byte[] array3 = GenerateKey();
		key = array3;
		cipherText = Encrypt(text2, array3);
	}

	private static String Decrypt()
	{
		// The stored value is base64 of the 16-byte IV followed by the ciphertext, as written by
		// Encrypt. The IV is split off here and the rest is decrypted.
		Byte[] base64String = Convert.FromBase64String(cipherText);
		Aes aes = Aes.Create();
		String text;
		try
		{
			aes.Key = key;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			Byte[] array = new Byte[16];
			Buffer.BlockCopy(base64String, 0, array, 0, 16);
			aes.IV = array;
			Int32 num = base64String.Length - 16;
			ICryptoTransform cryptoTransform = aes.CreateDecryptor();
			try
			{
				Byte[] array2 = cryptoTransform.TransformFinalBlock(base64String, 16, num);
				text = Encoding.UTF8.GetString(array2);
			}
			finally
			{
				if (cryptoTransform != null)
					((IDisposable)cryptoTransform).Dispose();
			}
		}
		finally
		{
			if (aes != null)
				((IDisposable)aes).Dispose();
		}
		return text;
	}

	private static String Encrypt(
		String asStrValue,
		byte[] array)
	{
		using (Aes aes = Aes.Create())
		{
			aes.Key = array;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			// A new random IV is made on each call and prepended to the output. With 32
			// single-byte characters, PKCS7 adds one full block, giving 16 + 48 = 64 bytes before
			// base64.
			aes.GenerateIV();
			Byte[] iV = aes.IV;
			Byte[] array2 = Encoding.UTF8.GetBytes(asStrValue);
			ICryptoTransform cryptoTransform = aes.CreateEncryptor();
			try
			{
				Byte[] array3 = cryptoTransform.TransformFinalBlock(array2, 0, array2.Length);
				Byte[] array4 = new Byte[iV.Length + array3.Length];
				Buffer.BlockCopy(iV, 0, array4, 0, iV.Length);
				Buffer.BlockCopy(array3, 0, array4, iV.Length, array3.Length);
				return Convert.ToBase64String(array4);
			}
			finally
			{
				if (cryptoTransform != null)
					((IDisposable)cryptoTransform).Dispose();
			}
		}
	}

	private static Byte[] GenerateKey()
	{
		// Thirty-two random bytes give an AES-256 key.
		var array = new Byte[32];
		var rngcryptoServiceProvider = new RNGCryptoServiceProvider();
		try
		{
			rngcryptoServiceProvider.GetBytes(array);
		}
		finally
		{
			if (rngcryptoServiceProvider != null)
				((IDisposable)rngcryptoServiceProvider).Dispose();
		}
		return array;
	}

	private static String ComputeSha256Hex(string s)
	{
		using (var sha256 = SHA256.Create())
		{
			byte[] array = sha256.ComputeHash(Encoding.UTF8.GetBytes(s));
			var stringBuilder = new StringBuilder(array.Length * 2);
			foreach (byte value in array)
				stringBuilder.Append(value.ToString(StringDecoder2.ResolveString(1901898028)));
			return stringBuilder.ToString();
		}
	}

	private static Boolean FixedTimeEquals(
		byte[] array,
		byte[] array2)
	{
		// A length mismatch returns at once. For equal lengths, every byte pair is XORed and ORed
		// into num, so the loop runs the same number of times wherever the first difference falls.
		if (array == null || array2 == null || array.Length != array2.Length)
			return false;
		int num = 0;
		for (int i = 0; i < array.Length; i++)
			num |= (array[i] ^ array2[i]);
		return num == 0;
	}
}

public static class ImageLoader : Object
{
	private static List<String> searchDirectories;
	private static Dictionary<String, Bitmap> resourceBitmaps;
	/// <summary>
	/// Failed lookups are stored as null too, so a name that could not be loaded is not tried
	/// again.
	/// </summary>
	private static readonly Dictionary<String, ImageSource> imageCache = new Dictionary<String, ImageSource>();
	private static readonly String[] uriFormats = new String[] { StringDecoder2.ResolveString(1901879134), StringDecoder2.ResolveString(1901878411) };
	private static readonly Object syncRoot = new Object();

	public static ImageSource LoadImage(String esName)
	{
		if (string.IsNullOrWhiteSpace(esName))
			return null;
		ImageSource imageSource;
		// The lock is released while loading. Two callers may load the same name at once, and the
		// later store replaces the earlier one.
		lock (imageCache)
		{
			if (imageCache.TryGetValue(esName, out imageSource))
				return imageSource;
		}
		ImageSource imageSource2 = GetImageFromResource(esName);
		if (imageSource2 == null)
			imageSource2 = LoadFromUriFormats(esName);
		if (imageSource2 == null)
		{
			foreach (string text in GetSearchDirectories())
			{
				imageSource2 = LoadFromFile(System.IO.Path.Combine(text, esName));
				if (imageSource2 != null) { break; }
			}
		}
		lock (imageCache)
		{
			imageCache[esName] = imageSource2;
		}
		return imageSource2;
	}

	/// <summary>
	/// Builds the list once, for up to three roots, with no lock. Each non-empty root adds ten
	/// entries over five rounds: a combined path and then the current directory, after which the
	/// current directory is extended by one more segment. A root whose lookup throws is skipped.
	/// </summary>
	private static List<String> GetSearchDirectories()
	{
		if (searchDirectories != null)
			return searchDirectories;
		List<String> list = new List<String>();
		try { list.Add(AppDomain.CurrentDomain.BaseDirectory); }
		catch {}
		try { list.Add(Environment.CurrentDirectory); }
		catch {} try { list.Add(ProgramHelpers.GetOpenVpnInstallDir()); } catch {}
		List<String> list2 = new List<String>();
		foreach (String text in list)
		{
			if (!string.IsNullOrEmpty(text))
			{
				String text2 = text;
				int num = 0;
				while (num <= 4)
				{
					list2.Add(System.IO.Path.Combine(text2, StringDecoder2.ResolveString(1901878896)));
					list2.Add(text2);
					text2 = System.IO.Path.Combine(text2, StringDecoder2.ResolveString(1901879196));
					num++;
				}
			}
		}
		searchDirectories = list2;
		return searchDirectories;
	}

	private static ImageSource LoadFromUriFormats(String esName)
	{
		// Each format is filled with the name. The first URI that loads without throwing is
		// returned, and any failure moves on to the next format.
		foreach (String text in uriFormats)
		{
			try { return LoadBitmapImage(new Uri(string.Format(text, esName), UriKind.Absolute)); }
			catch { continue; }
		}
		return null;
	}

	private static ImageSource LoadFromFile(String esName)
	{
		try
		{
			String fullPath = System.IO.Path.GetFullPath(esName);
			if (File.Exists(fullPath))
				return LoadBitmapImage(new Uri(fullPath, UriKind.Absolute));
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// OnLoad reads the image fully during EndInit, so the source is not held open afterwards.
	/// Freezing makes the result read-only and usable from other threads.
	/// </summary>
	private static ImageSource LoadBitmapImage(Uri uriValue)
	{
		BitmapImage bitmapImage = new BitmapImage();
		bitmapImage.BeginInit();
		bitmapImage.UriSource = uriValue;
		bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
		bitmapImage.EndInit();
		bitmapImage.Freeze();
		return bitmapImage;
	}

	private static Dictionary<String, Bitmap> GetResourceBitmaps()
	{
		// Double-checked: the unlocked read skips the lock once the dictionary exists. Keys match
		// case-insensitively, and the first bitmap stored under a key is kept.
		if (resourceBitmaps != null)
			return resourceBitmaps;
		lock (syncRoot)
		{
			if (resourceBitmaps == null)
			{
				Dictionary<String, Bitmap> dictionary = new Dictionary<String, Bitmap>(StringComparer.OrdinalIgnoreCase);
				try
				{
					System.Resources.ResourceSet resourceSet = AppResources.GetResourceManager().GetResourceSet(CultureInfo.InvariantCulture, true, true);
					if (resourceSet != null)
					{
						foreach (DictionaryEntry dictionaryEntry in resourceSet)
						{
							String text = dictionaryEntry.Key as String;
							Bitmap bitmap = dictionaryEntry.Value as Bitmap;
							if (!string.IsNullOrEmpty(text) && bitmap != null && !dictionary.ContainsKey(text))
								dictionary[text] = bitmap;
						}
					}
				}
				catch
				{
				}
				// If reading the resource set throws, whatever was gathered so far is cached,
				// possibly empty, and the set is not read again.
				resourceBitmaps = dictionary;
			}
			Dictionary<String, Bitmap> dictionary2 = resourceBitmaps;
			return dictionary2;
		}
	}

	public static ImageSource GetImageFromResource(String esName)
	{
		Bitmap bitmap = FindResourceBitmap(esName);
		if (bitmap != null)
		{
			return ToImageSource(bitmap);
		}
		return null;
	}

	/// <summary>
	/// Re-encodes the matching resource bitmap as PNG bytes. It returns null when no bitmap matches
	/// or when saving fails.
	/// </summary>
	public static Byte[] GetResourceAsPng(String esName)
	{
		Bitmap bitmap = FindResourceBitmap(esName);
		if (bitmap == null)
		{
			return null;
		}
		try
		{
			MemoryStream memoryStream = new MemoryStream();
			Byte[] array;
			try
			{
				bitmap.Save(memoryStream, ImageFormat.Png);
				array = memoryStream.ToArray();
			}
			finally
			{
				((IDisposable)memoryStream).Dispose();
			}
			return array;
		}
		catch
		{
		}
		return null;
	}

	private static Bitmap FindResourceBitmap(String esName)
	{
		if (string.IsNullOrWhiteSpace(esName))
		{
			return null;
		}
		Dictionary<String, Bitmap> dictionary = GetResourceBitmaps();
		Bitmap bitmap;
		if (dictionary.TryGetValue(esName, out bitmap))
		{
			return bitmap;
		}
		// Falls back to a resource-style name. For example, "app-icon.png" becomes "app_icon". The
		// second lookup is skipped when the name is unchanged.
		String text = ToResourceName(esName);
		if (!string.Equals(text, esName, StringComparison.Ordinal) && dictionary.TryGetValue(text, out bitmap))
		{
			return bitmap;
		}
		return null;
	}

	private static String ToResourceName(String esName)
	{
		Int32 num = esName.LastIndexOf('.');
		// num > 0 keeps a leading dot. For example, ".png" is not trimmed and becomes "_png".
		if (num > 0)
		{
			esName = esName.Substring(0, num);
		}
		Char[] array = esName.ToCharArray();
		for (Int32 i = 0; i < array.Length; i++)
		{
			if (!char.IsLetterOrDigit(array[i]))
			{
				array[i] = '_';
			}
		}
		return new String(array);
	}

	private static ImageSource ToImageSource(Bitmap bitmapValue)
	{
		try
		{
			MemoryStream memoryStream = new MemoryStream();
			try
			{
				bitmapValue.Save(memoryStream, ImageFormat.Png);
				// Save leaves the stream at its end, so it is rewound before decoding. OnLoad
				// decodes before the stream is disposed in finally.
				memoryStream.Position = 0L;
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.StreamSource = memoryStream;
				bitmapImage.EndInit();
				bitmapImage.Freeze();
				return bitmapImage;
			}
			finally
			{
				((IDisposable)memoryStream).Dispose();
			}
		}
		catch
		{
		}
		return null;
	}
}

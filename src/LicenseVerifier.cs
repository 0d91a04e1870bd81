/*
 * Verifies RSA signatures over JSON-carried text with one lazily loaded public key, and returns
 * the verified text or the parsed JSON. TryVerifyToken reads a data field and a base64 signature
 * field from a JSON envelope and checks an SHA-256, PKCS#1 v1.5 signature over the data's UTF-8
 * bytes. VerifyEmbeddedSignature instead checks a signature stored inside the JSON it signs.
 * ParseVerifiedToken and DecryptAndParse build on TryVerifyToken, so JSON is parsed only after its
 * signature passes. GetPublicKey builds the key from an embedded PEM string with a small DER
 * reader and caches success or failure in static fields guarded by syncRoot.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
internal static class LicenseVerifier
{
	/// <summary>
	/// Set once by GetPublicKey on success and read without the lock afterwards; this one instance
	/// is shared by every verification.
	/// </summary>
	private static RSA cachedKey;

	/// <summary>
	/// Guards both the one-time key load and each VerifyData call on the shared RSA instance.
	/// </summary>
	private static readonly object syncRoot = new object();

	/// <summary>
	/// Once true, GetPublicKey returns null for the rest of the process without retrying, so every
	/// verification fails.
	/// </summary>
	private static bool keyLoadFailed = false;

	/// <summary>
	/// Sets payload to the data string only when both fields are present, the signature is valid
	/// base64, the key is loaded and the signature verifies; on any other path payload stays null
	/// and the result is false.
	/// </summary>
	public static bool TryVerifyToken(string token, out string payload)
	{
		payload = null;
		if (string.IsNullOrWhiteSpace(token))
		{
			return false;
		}
		try
		{
			JObject jObject = JObject.Parse(token);
			// A missing field gives null through the ?. operator, and the check below rejects it.
			string data = jObject[StringDecoder2.ResolveString(1901982629)]?.Value<string>();
			string signatureText = jObject[StringDecoder2.ResolveString(1901949189)]?.Value<string>();
			if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(signatureText))
			{
				return false;
			}
			byte[] signature;
			try
			{
				// A malformed base64 signature is rejected here rather than reaching the outer
				// catch.
				signature = Convert.FromBase64String(signatureText);
			}
			catch
			{
				return false;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(data);
			RSA publicKey = GetPublicKey();
			if (publicKey == null)
			{
				return false;
			}
			bool verified;
			lock (syncRoot)
			{
				verified = publicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
			if (!verified)
			{
				return false;
			}
			payload = data;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The signature text, wrapped on both sides in one decoded string, is replaced in the raw JSON
	/// by another decoded string, and the remaining text is verified byte for byte. Any change to
	/// the JSON's formatting between signing and checking therefore makes verification fail.
	/// </summary>
	public static bool VerifyEmbeddedSignature(string json)
	{
		try
		{
			string signatureText = JObject.Parse(json)[StringDecoder2.ResolveString(1901895875)]?.Value<string>();
			if (string.IsNullOrEmpty(signatureText))
			{
				return false;
			}
			string signedContent = json.Replace(StringDecoder2.ResolveString(1901982134) + signatureText + StringDecoder2.ResolveString(1901982134), StringDecoder2.ResolveString(1901895896));
			byte[] signature;
			try
			{
				signature = Convert.FromBase64String(signatureText);
			}
			catch
			{
				return false;
			}
			RSA publicKey = GetPublicKey();
			if (publicKey == null)
			{
				return false;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(signedContent);
			lock (syncRoot)
			{
				return publicKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Returns null when verification fails or when the verified payload is not valid JSON.
	/// </summary>
	public static JObject ParseVerifiedToken(string token)
	{
		try
		{
			if (!TryVerifyToken(token, out var payload))
			{
				return null;
			}
			return JObject.Parse(payload);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Decrypts with ProgramHelpers.DecryptHexGzipPayload using the given key and iv, then verifies
	/// and parses. A blank decryption result, a failed check or any exception gives null.
	/// </summary>
	public static JObject DecryptAndParse(string input, string key, string iv)
	{
		try
		{
			string token = ProgramHelpers.DecryptHexGzipPayload(input, key, iv);
			if (string.IsNullOrWhiteSpace(token))
			{
				return null;
			}
			return ParseVerifiedToken(token);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Double-checked locking: the fast path reads the fields without the lock, and the re-check
	/// inside the lock keeps a second thread from importing the key again.
	/// </summary>
	private static RSA GetPublicKey()
	{
		if (cachedKey != null)
		{
			return cachedKey;
		}
		if (keyLoadFailed)
		{
			return null;
		}
		lock (syncRoot)
		{
			if (cachedKey != null)
			{
				return cachedKey;
			}
			if (keyLoadFailed)
			{
				return null;
			}
			try
			{
				byte[] keyBytes = DecodePem(StringDecoder2.ResolveString(1901895904));
				if (keyBytes == null)
				{
					// A PEM string that is blank or not valid base64 after stripping ends here,
					// and the catch below turns this into a permanent failure.
					throw new InvalidOperationException(StringDecoder2.ResolveString(1901897399));
				}
				RSAParameters rSAParameters = ParseSubjectPublicKeyInfo(keyBytes);
				RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
				rSACryptoServiceProvider.ImportParameters(rSAParameters);
				cachedKey = rSACryptoServiceProvider;
				return cachedKey;
			}
			catch (Exception)
			{
				keyLoadFailed = true;
				return null;
			}
		}
	}

	/// <summary>
	/// Removes every occurrence of five decoded marker strings, trims the rest and base64-decodes
	/// it. Returns null on blank input or bad base64.
	/// </summary>
	private static byte[] DecodePem(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
		{
			return null;
		}
		string s = pem.Replace(StringDecoder2.ResolveString(1901897434), string.Empty).Replace(StringDecoder2.ResolveString(1901897465), string.Empty).Replace(StringDecoder2.ResolveString(1901897242), string.Empty)
			.Replace(StringDecoder2.ResolveString(1901978033), string.Empty)
			.Replace(StringDecoder2.ResolveString(1901969626), string.Empty)
			.Trim();
		try
		{
			return Convert.FromBase64String(s);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Walks a DER SubjectPublicKeyInfo: an outer SEQUENCE (0x30), the algorithm SEQUENCE, a BIT
	/// STRING (0x03) whose first content byte must be zero unused bits, and then the RSAPublicKey
	/// SEQUENCE holding the modulus and exponent INTEGERs. The algorithm SEQUENCE is skipped whole
	/// by its length without being inspected.
	/// </summary>
	private static RSAParameters ParseSubjectPublicKeyInfo(byte[] data)
	{
		int position = 0;
		ExpectTag(data, ref position, 48);
		ReadLength(data, ref position);
		ExpectTag(data, ref position, 48);
		int algorithmLength = ReadLength(data, ref position);
		position += algorithmLength;
		ExpectTag(data, ref position, 3);
		ReadLength(data, ref position);
		if (data[position] != 0)
		{
			throw new InvalidOperationException(StringDecoder2.ResolveString(1901897234));
		}
		position++;
		ExpectTag(data, ref position, 48);
		ReadLength(data, ref position);
		return new RSAParameters
		{
			Modulus = ReadInteger(data, ref position),
			Exponent = ReadInteger(data, ref position)
		};
	}

	private static void ExpectTag(byte[] data, ref int position, byte tag)
	{
		if (position >= data.Length || data[position] != tag)
		{
			throw new InvalidOperationException(string.Format(StringDecoder2.ResolveString(1901897290), tag, position));
		}
		position++;
	}

	/// <summary>
	/// Short form: a first byte below 128 is the length itself. Long form: the low seven bits count
	/// the big-endian length bytes that follow, and 1 to 4 are allowed. Example: 0x82 0x01 0x0F
	/// gives byteCount 2, then length 0x010F = 271.
	/// </summary>
	private static int ReadLength(byte[] data, ref int position)
	{
		if (position >= data.Length)
		{
			throw new InvalidOperationException(StringDecoder2.ResolveString(1901897336));
		}
		int first = data[position++];
		if (first < 128)
		{
			return first;
		}
		int byteCount = first & 0x7F;
		if (byteCount == 0 || byteCount > 4)
		{
			throw new InvalidOperationException(StringDecoder2.ResolveString(1901897603));
		}
		int length = 0;
		for (int i = 0; i < byteCount; i++)
		{
			length = (length << 8) | data[position++];
		}
		return length;
	}

	private static byte[] ReadInteger(byte[] data, ref int position)
	{
		ExpectTag(data, ref position, 2);
		int length = ReadLength(data, ref position);
		// DER puts a zero byte in front of a positive integer whose top bit is set. Dropping it
		// gives RSAParameters the unsigned big-endian magnitude, so a 257-byte modulus that starts
		// with 00 becomes 256 bytes.
		if (data[position] == 0 && length > 1)
		{
			position++;
			length--;
		}
		byte[] value = new byte[length];
		Buffer.BlockCopy(data, position, value, 0, length);
		position += length;
		return value;
	}
}

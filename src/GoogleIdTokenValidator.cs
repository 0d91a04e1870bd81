/*
 * Validates a signed JWT ID token and returns its parsed payload, or throws SessionException at
 * the first failed check. ValidateIdTokenAsync splits and decodes the token, checks the header,
 * gets the RSA public key for the token's key id through FetchKeysAsync, verifies the signature
 * over the first two segments, and only then runs ValidateClaims. The key set lives in static
 * fields shared by every instance, guarded by CacheLock, and is refreshed when it expires or when
 * a token names an unknown key id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using JalraVia.GoogleLogin;
using Newtonsoft.Json;

internal sealed class GoogleIdTokenValidator
{
	/// <summary>
	/// Guards cachedKeys and cacheExpiry together, so a reader never sees a new key set paired with
	/// an old expiry; it is held only around those fields and never across the HTTP request.
	/// </summary>
	private static readonly object CacheLock = new object();

	/// <summary>
	/// Maps key id to RSA public key using ordinal comparison; it is null until the first
	/// successful fetch, and each refresh replaces the whole dictionary rather than changing it.
	/// </summary>
	private static IDictionary<string, RSAParameters> cachedKeys;

	private static DateTimeOffset cacheExpiry;

	/// <summary>
	/// Supplied by the caller and not disposed here; it is used only to download the key set.
	/// </summary>
	private readonly HttpClient httpClient;

	public GoogleIdTokenValidator(HttpClient httpClient)
	{
		this.httpClient = httpClient ?? throw new ArgumentNullException(StringDecoder2.ResolveString(1901950794));
	}

	public async Task<IdTokenPayload> ValidateIdTokenAsync(string idToken, string clientId, string nonce, string hostedDomain, CancellationToken cancellationToken)
	{
		string token = idToken;
		// A null token becomes empty, so Split yields a single part and fails the three-part check
		// below instead of throwing NullReferenceException.
		if (token == null)
		{
			token = string.Empty;
		}
		string[] parts = token.Split(new char[] { '.' });
		// The token needs exactly a header, a payload and a signature segment; two or four
		// segments are rejected before any decoding.
		if (parts.Length != 3)
		{
			throw new SessionException(StringDecoder2.ResolveString(1901949306));
		}
		JavaScriptSerializer serializer = new JavaScriptSerializer
		{
			MaxJsonLength = 65536
		};
		JwtHeader header;
		IdTokenPayload payload;
		byte[] signature;
		// Any decoding or JSON error in the three segments is rethrown as SessionException with
		// the original as inner exception; this includes a blank segment, which DecodeBase64Url
		// rejects.
		try
		{
			header = JsonConvert.DeserializeObject<JwtHeader>(Encoding.UTF8.GetString(DecodeBase64Url(parts[0])));
			payload = ParsePayload(Encoding.UTF8.GetString(DecodeBase64Url(parts[1])));
			signature = DecodeBase64Url(parts[2]);
		}
		catch (Exception ex)
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950657), ex);
		}
		// The algorithm must match one resolved name exactly (ordinal, case-sensitive), and a key
		// id must be present because it selects the verification key.
		if (header == null || !string.Equals(header.Algorithm, StringDecoder2.ResolveString(1901949193), StringComparison.Ordinal) || string.IsNullOrWhiteSpace(header.KeyId))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950468));
		}
		RSAParameters key;
		// The cached keys are tried first; on a miss the set is fetched once more, so a key added
		// after the cache was filled is still found, and a second miss fails.
		IDictionary<string, RSAParameters> keys = await FetchKeysAsync(false, cancellationToken).ConfigureAwait(false);
		if (!keys.TryGetValue(header.KeyId, out key))
		{
			keys = await FetchKeysAsync(true, cancellationToken).ConfigureAwait(false);
			if (!keys.TryGetValue(header.KeyId, out key))
			{
				throw new SessionException(StringDecoder2.ResolveString(1901950581));
			}
		}
		// The signature covers the segments as received, so the raw split strings are hashed
		// rather than anything rebuilt from the parsed objects.
		byte[] signedBytes = Encoding.ASCII.GetBytes(string.Concat(parts[0], StringDecoder2.ResolveString(1901984198), parts[1]));
		byte[] hash;
		using (SHA256 sha = SHA256.Create())
		{
			hash = sha.ComputeHash(signedBytes);
		}
		bool valid;
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
		{
			rsa.PersistKeyInCsp = false;
			rsa.ImportParameters(key);
			// A mismatch comes back as false rather than an exception and is turned into
			// SessionException below.
			valid = rsa.VerifyHash(hash, CryptoConfig.MapNameToOID(StringDecoder2.ResolveString(1901950958)), signature);
		}
		if (!valid)
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950969));
		}
		// Claims are checked only after the signature passes, so an unsigned or altered payload
		// never reaches them.
		ValidateClaims(payload, clientId, nonce, hostedDomain);
		return payload;
	}

	/// <summary>
	/// Returns the cached set when it exists, has not expired and no refresh is forced. Otherwise
	/// it downloads and parses the key set, keeps only entries that pass the type, algorithm and
	/// use checks and have a non-blank kid, n and e, then stores the result. The lock is released
	/// during the request, so concurrent misses may each download, and whichever finishes last sets
	/// the cache.
	/// </summary>
	private async Task<IDictionary<string, RSAParameters>> FetchKeysAsync(bool forceRefresh, CancellationToken cancellationToken)
	{
		lock (CacheLock)
		{
			if (!forceRefresh && cachedKeys != null && DateTimeOffset.UtcNow < cacheExpiry)
			{
				return cachedKeys;
			}
		}
		using (HttpResponseMessage response = await httpClient.GetAsync(StringDecoder2.ResolveString(1901948958), cancellationToken).ConfigureAwait(false))
		{
			if (!response.IsSuccessStatusCode)
			{
				throw new SessionException(StringDecoder2.ResolveString(1901949005));
			}
			string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			JavaScriptSerializer serializer = new JavaScriptSerializer
			{
				MaxJsonLength = 262144
			};
			KeyHolder holder;
			try
			{
				holder = serializer.Deserialize<KeyHolder>(json);
			}
			catch (Exception ex)
			{
				throw new SessionException(StringDecoder2.ResolveString(1901949332), ex);
			}
			Dictionary<string, RSAParameters> keys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
			if (holder != null && holder.Keys != null)
			{
				// A later entry with the same kid overwrites an earlier one; entries that fail any
				// check are skipped without error.
				foreach (JwkKey jwk in holder.Keys)
				{
					if (jwk != null && string.Equals(jwk.kty, StringDecoder2.ResolveString(1901949427), StringComparison.Ordinal) && string.Equals(jwk.alg, StringDecoder2.ResolveString(1901949193), StringComparison.Ordinal) && string.Equals(jwk.use, StringDecoder2.ResolveString(1901949189), StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(jwk.kid) && !string.IsNullOrWhiteSpace(jwk.n) && !string.IsNullOrWhiteSpace(jwk.e))
					{
						keys[jwk.kid] = new RSAParameters
						{
							Modulus = DecodeBase64Url(jwk.n),
							Exponent = DecodeBase64Url(jwk.e)
						};
					}
				}
			}
			// A response with no usable key is an error and leaves the previous cache untouched.
			if (keys.Count == 0)
			{
				throw new SessionException(StringDecoder2.ResolveString(1901949203));
			}
			// The lifetime defaults to one hour, and a positive Cache-Control max-age overrides
			// it; for example, max-age=7200 sets the expiry two hours after the fetch completes.
			TimeSpan lifetime = TimeSpan.FromHours(1.0);
			if (response.Headers.CacheControl != null && response.Headers.CacheControl.MaxAge.HasValue && response.Headers.CacheControl.MaxAge.Value > TimeSpan.Zero)
			{
				lifetime = response.Headers.CacheControl.MaxAge.Value;
			}
			lock (CacheLock)
			{
				cachedKeys = keys;
				cacheExpiry = DateTimeOffset.UtcNow.Add(lifetime);
				return cachedKeys;
			}
		}
	}

	/// <summary>
	/// Checks issuer (one of two accepted values), audience against clientId, expiry, issue time,
	/// nonce, subject, verified email and, when requested, hosted domain, throwing at the first
	/// failure. A null payload, which ParsePayload returns for an object of another type, fails the
	/// issuer check.
	/// </summary>
	private static void ValidateClaims(IdTokenPayload payload, string clientId, string nonce, string hostedDomain)
	{
		if (payload == null || (!string.Equals(payload.Issuer, StringDecoder2.ResolveString(1901950791), StringComparison.Ordinal) && !string.Equals(payload.Issuer, StringDecoder2.ResolveString(1901950821), StringComparison.Ordinal)))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950083));
		}
		if (!string.Equals(payload.Audience, clientId, StringComparison.Ordinal))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950166));
		}
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// Expiry is exclusive: a token whose exp equals the current second is already expired.
		if (payload.ExpiresAtUnix <= now)
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950007));
		}
		// Allows 300 seconds of future clock skew; with now = 1000, an iat of 1300 passes and 1301
		// fails, and a zero or negative iat is rejected.
		if (payload.IssuedAtUnix <= 0 || payload.IssuedAtUnix > now + 300)
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950066));
		}
		// A null nonce on either side always fails, so callers must pass the nonce they issued.
		if (!FixedTimeEquals(nonce, payload.Nonce))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950435));
		}
		if (string.IsNullOrWhiteSpace(payload.Subject))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950256));
		}
		if (!payload.EmailVerified || string.IsNullOrWhiteSpace(payload.Email))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901950325));
		}
		// This check runs only when a domain is requested, and it ignores case.
		if (!string.IsNullOrWhiteSpace(hostedDomain) && !string.Equals(payload.HostedDomain, hostedDomain, StringComparison.OrdinalIgnoreCase))
		{
			throw new SessionException(StringDecoder2.ResolveString(1901951700));
		}
	}

	/// <summary>
	/// Converts the URL-safe alphabet back to the standard one and restores padding from the length
	/// remainder: 0 needs nothing, 2 and 3 each get a suffix, and 1 cannot come from whole bytes,
	/// so it is rejected. Blank input throws FormatException.
	/// </summary>
	private static byte[] DecodeBase64Url(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new FormatException(StringDecoder2.ResolveString(1901951559));
		}
		string base64 = value.Replace('-', '+').Replace('_', '/');
		switch (base64.Length % 4)
		{
		default:
			throw new FormatException(StringDecoder2.ResolveString(1901951601));
		case 2:
			base64 += StringDecoder2.ResolveString(1901951610);
			break;
		case 3:
			base64 += StringDecoder2.ResolveString(1901955384);
			break;
		case 0:
			break;
		}
		return Convert.FromBase64String(base64);
	}

	/// <summary>
	/// A root object that is not an IdTokenPayload becomes null through the as cast, and
	/// ValidateClaims then rejects it.
	/// </summary>
	private static IdTokenPayload ParsePayload(string json)
	{
		DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(IdTokenPayload));
		MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
		try
		{
			return serializer.ReadObject(stream) as IdTokenPayload;
		}
		finally
		{
			((IDisposable)stream).Dispose();
		}
	}

	/// <summary>
	/// Walks the longer of the two UTF-8 byte arrays and ORs every byte difference into one
	/// accumulator, so the running time does not depend on where the first mismatch is. The
	/// accumulator starts with the XOR of the lengths, so "ab" and "ab" plus a zero byte still
	/// differ even though the missing byte is read as zero.
	/// </summary>
	private static bool FixedTimeEquals(string expected, string actual)
	{
		if (expected == null || actual == null)
		{
			return false;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(expected);
		byte[] bytes2 = Encoding.UTF8.GetBytes(actual);
		int num = bytes.Length ^ bytes2.Length;
		int num2 = Math.Max(bytes.Length, bytes2.Length);
		for (int i = 0; i < num2; i++)
		{
			byte b = ((i < bytes.Length) ? bytes[i] : ((byte)0));
			byte b2 = ((i < bytes2.Length) ? bytes2[i] : ((byte)0));
			num |= b ^ b2;
		}
		return num == 0;
	}
}

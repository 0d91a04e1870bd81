using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>The signed headers every API request carries, under the header prefix the code names.</summary>
internal static class RequestHeaders
{
	/// <summary>Adds a timestamp, a nonce and their HMAC-SHA256 signature over the body.</summary>
	public static void ApplyHeaders(HttpWebRequest request, string body, string key)
	{
		string prefix = StringDecoder2.ResolveString(1901975520);
		string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		string nonce = Guid.NewGuid().ToString("N");
		request.Headers[prefix + "Timestamp"] = timestamp;
		request.Headers[prefix + "Nonce"] = nonce;
		request.Headers[prefix + "Signature"] = ComputeSignature(key, timestamp, nonce, body);
	}

	/// <summary>HMAC-SHA256 under key over the other parts joined by newlines, as lower-case hex.</summary>
	public static string ComputeSignature(string key, string timestamp, string nonce, string body)
	{
		using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
		{
			byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "\n" + nonce + "\n" + (body ?? string.Empty)));
			StringBuilder builder = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
			{
				builder.Append(b.ToString("x2"));
			}
			return builder.ToString();
		}
	}
}

using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

/// <summary>The synchronous fallback request WebRequestClient and ProgramHelpers use when the first try failed.</summary>
internal static class DnsHttpClient
{
	/// <summary>Sends one request and returns the reply's body, or null when it fails.</summary>
	public static string RequestUrl(string url, string method, string body, Dictionary<string, string> headers, int timeoutMs)
	{
		try
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.Timeout = timeoutMs;
			request.ReadWriteTimeout = timeoutMs;
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					request.Headers[header.Key] = header.Value;
				}
			}
			if (body != null)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = bytes.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(bytes, 0, bytes.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
		catch (System.Exception)
		{
			return null;
		}
	}
}

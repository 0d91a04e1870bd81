using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace JalraVia.GoogleLogin
{
	/// <summary>
	/// The loopback address the browser is sent back to after sign-in (RFC 8252, section 7.3): a
	/// free port on 127.0.0.1, under the path the options name.
	/// </summary>
	internal sealed class CallbackServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string callbackUrl;

		public CallbackServer(string pathDelimiter)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			callbackUrl = "http://127.0.0.1:" + port + "/" + pathDelimiter.Trim('/') + "/";
			listener.Prefixes.Add(callbackUrl);
			listener.Start();
		}

		public string GetCallbackUrl()
		{
			return callbackUrl;
		}

		/// <summary>
		/// Waits for the browser's request to the callback address and answers it with a page that
		/// can be closed; the request's query is handed back. Cancelling stops the wait.
		/// </summary>
		public async Task<ResourceLookup> ListenAsync(string state, CancellationToken cancellationToken)
		{
			using (cancellationToken.Register(() => listener.Stop()))
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (Exception) when (cancellationToken.IsCancellationRequested)
				{
					throw new OperationCanceledException(cancellationToken);
				}
				byte[] page = Encoding.UTF8.GetBytes("<html><body>Sign-in is complete. You can close this window.</body></html>");
				context.Response.ContentType = "text/html; charset=utf-8";
				context.Response.ContentLength64 = page.Length;
				context.Response.OutputStream.Write(page, 0, page.Length);
				context.Response.Close();
				return new ResourceLookup(HttpUtility.ParseQueryString(context.Request.Url.Query));
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	/// <summary>The parameters of the sign-in callback.</summary>
	internal sealed class ResourceLookup
	{
		private readonly NameValueCollection values;

		public ResourceLookup(NameValueCollection values)
		{
			this.values = values;
		}

		/// <summary>The parameter's value, or null when the callback has none of that name.</summary>
		public string Lookup(string name)
		{
			return values[name];
		}
	}
}

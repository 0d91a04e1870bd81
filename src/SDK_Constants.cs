/*
 * Groups several independent helpers. TrafficMeter turns cumulative byte counters into per-update
 * deltas. BlocklistUpdater downloads a base64 list through a local proxy, merges it with local
 * entries into a template, and writes the result only when it changed. StatusReporter posts error
 * and usage reports and passes recognized server status codes on to ErrorCode listeners, with
 * HasError holding back further error reports. NetworkHelpers builds endpoints and closes sockets.
 * BrowserForm is a WinForms window that hosts a WebBrowser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class TrafficMeter
{
	private long lastReceived;

	private long lastSent;

	private long downloadRate;

	private long uploadRate;

	public long GetDownloadRate()
	{
		return downloadRate;
	}

	private void SetDownloadRate(long value)
	{
		downloadRate = value;
	}

	public long GetUploadRate()
	{
		return uploadRate;
	}

	private void SetUploadRate(long value)
	{
		uploadRate = value;
	}

	/// <summary>
	/// Each rate is the change since the previous Update, clamped at zero. For example, totals 1500
	/// then 1200 give 0, and a following 1700 gives 500 because the last total became 1200. The
	/// first call after construction or Reset reports the whole total as the rate.
	/// </summary>
	public void Update(long receivedTotal, long sentTotal)
	{
		SetDownloadRate(Math.Max(0L, receivedTotal - lastReceived));
		SetUploadRate(Math.Max(0L, sentTotal - lastSent));
		lastReceived = receivedTotal;
		lastSent = sentTotal;
	}

	public void Reset()
	{
		lastReceived = 0L;
		lastSent = 0L;
		SetDownloadRate(0L);
		SetUploadRate(0L);
	}
}

public sealed class BlocklistUpdater
{
	/// <summary>
	/// Backing delegate fields for the updated and failed events, read directly by
	/// DownloadBlocklist.
	/// </summary>
	private EventHandler<UpdatedEventArgs> updated;

	private ErrorEventHandler failed;

	/// <summary>
	/// Lines starting with '!' or '[' are treated as comments and dropped, both in downloaded
	/// content and in the local list.
	/// </summary>
	private static readonly IEnumerable<char> CommentPrefixes = new char[] { '!', '[' };

	/// <summary>
	/// This is a lock-free add: it retries CompareExchange until no other thread has swapped the
	/// delegate between the read and the write. The other three subscribe methods, and the listener
	/// methods in StatusReporter, use the same loop.
	/// </summary>
	public void SubscribeUpdated(EventHandler<UpdatedEventArgs> handler)
	{
		EventHandler<UpdatedEventArgs> eventHandler = updated;
		EventHandler<UpdatedEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<UpdatedEventArgs> value = (EventHandler<UpdatedEventArgs>)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref updated, value, eventHandler2);
		}
		while ((object)eventHandler != eventHandler2);
	}

	public void UnsubscribeUpdated(EventHandler<UpdatedEventArgs> handler)
	{
		EventHandler<UpdatedEventArgs> eventHandler = updated;
		EventHandler<UpdatedEventArgs> eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler<UpdatedEventArgs> value = (EventHandler<UpdatedEventArgs>)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange(ref updated, value, eventHandler2);
		}
		while ((object)eventHandler != eventHandler2);
	}

	public void SubscribeFailed(ErrorEventHandler handler)
	{
		ErrorEventHandler errorEventHandler = failed;
		ErrorEventHandler errorEventHandler2;
		do
		{
			errorEventHandler2 = errorEventHandler;
			ErrorEventHandler value = (ErrorEventHandler)Delegate.Combine(errorEventHandler2, handler);
			errorEventHandler = Interlocked.CompareExchange(ref failed, value, errorEventHandler2);
		}
		while ((object)errorEventHandler != errorEventHandler2);
	}

	public void UnsubscribeFailed(ErrorEventHandler handler)
	{
		ErrorEventHandler errorEventHandler = failed;
		ErrorEventHandler errorEventHandler2;
		do
		{
			errorEventHandler2 = errorEventHandler;
			ErrorEventHandler value = (ErrorEventHandler)Delegate.Remove(errorEventHandler2, handler);
			errorEventHandler = Interlocked.CompareExchange(ref failed, value, errorEventHandler2);
		}
		while ((object)errorEventHandler != errorEventHandler2);
	}

	/// <summary>
	/// The request goes through an HTTP proxy on loopback at conf.localPort, and all processing
	/// happens in the completion handler. Any exception there, including reading e.Result after a
	/// failed download, is routed to the failed handlers.
	/// </summary>
	public void DownloadBlocklist(JalraVia.Model.Configuration conf)
	{
		WebClient webClient = new WebClient();
		webClient.Proxy = new WebProxy(IPAddress.Loopback.ToString(), conf.localPort);
		webClient.DownloadStringCompleted += delegate(object sender, DownloadStringCompletedEventArgs e)
		{
			try
			{
				// The raw downloaded text is saved before it is decoded.
				ProgramHelpers.WriteHiddenFile(EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984353)), e.Result);
				List<string> list = DecodeLines(e.Result);
				// Entries from the local file are appended after the decoded ones, with comment
				// lines skipped.
				if (File.Exists(StringDecoder2.ResolveString(1901984375)))
				{
					StringReader stringReader = new StringReader(FileHelper.ReadAllText(StringDecoder2.ResolveString(1901984375), Encoding.UTF8));
					try
					{
						foreach (string item in StringExtensions.ReadNonBlankLines(stringReader))
						{
							if (!StringExtensions.StartsWithAnyChar(item, CommentPrefixes))
							{
								list.Add(item);
							}
						}
					}
					finally
					{
						((IDisposable)stringReader).Dispose();
					}
				}
				string text;
				// The template comes from a file when one exists and otherwise from a decompressed
				// embedded resource.
				if (File.Exists(StringDecoder2.ResolveString(1901984667)))
				{
					text = FileHelper.ReadAllText(StringDecoder2.ResolveString(1901984667), Encoding.UTF8);
				}
				else
				{
					text = EndpointConfig.DecompressResource(AppResources.GetByteArray());
				}
				// The placeholder is replaced with the merged list serialized as an indented JSON
				// array.
				text = text.Replace(StringDecoder2.ResolveString(1901984661), JsonConvert.SerializeObject(list, Formatting.Indented));
				// If the existing output already equals the new text, nothing is written and
				// updated reports false. Otherwise the file is rewritten and updated reports true.
				if (File.Exists(StringDecoder2.ResolveString(1901984677)) && FileHelper.ReadAllText(StringDecoder2.ResolveString(1901984677), Encoding.UTF8) == text)
				{
					updated?.Invoke(this, new UpdatedEventArgs(false));
				}
				else
				{
					ProgramHelpers.WriteHiddenFile(StringDecoder2.ResolveString(1901984677), text);
					if (updated != null)
					{
						updated(this, new UpdatedEventArgs(true));
					}
				}
			}
			catch (Exception ex)
			{
				if (failed != null)
				{
					failed(this, new ErrorEventArgs(ex));
				}
			}
		};
		webClient.DownloadStringAsync(new Uri(StringDecoder2.ResolveString(1901984695)));
	}

	/// <summary>
	/// Decodes the base64 content as ASCII, so bytes above 127 become '?'. It then keeps non-blank
	/// lines that are not comments. Invalid base64 throws FormatException.
	/// </summary>
	public static List<string> DecodeLines(string content)
	{
		List<string> list = new List<string>();
		string text = Encoding.ASCII.GetString(Convert.FromBase64String(content));
		StringReader stringReader = new StringReader(text);
		try
		{
			foreach (string item in StringExtensions.ReadNonBlankLines(stringReader))
			{
				if (!StringExtensions.StartsWithAnyChar(item, CommentPrefixes))
				{
					list.Add(item);
				}
			}
			return list;
		}
		finally
		{
			((IDisposable)stringReader).Dispose();
		}
	}

	public sealed class UpdatedEventArgs : EventArgs
	{
		/// <summary>
		/// True only when DownloadBlocklist rewrote its output file.
		/// </summary>
		public bool HasChanges;

		public UpdatedEventArgs(bool hasChanges)
		{
			HasChanges = hasChanges;
		}
	}
}

internal static class StatusReporter
{
	/// <summary>
	/// Set when a status reply cannot be used. While it is true, SendErrorReport returns
	/// immediately. SendUsageReport, ResetPause, a recognized status code and the retry callback
	/// all clear it.
	/// </summary>
	public static volatile bool HasError;

	private static Action<ErrorCode> statusListeners;

	private static string localIpAddress = string.Empty;

	private static string macAddress = string.Empty;

	public static void AddStatusListener(Action<ErrorCode> listener)
	{
		Action<ErrorCode> action = statusListeners;
		Action<ErrorCode> action2;
		do
		{
			action2 = action;
			Action<ErrorCode> value = (Action<ErrorCode>)Delegate.Combine(action2, listener);
			action = Interlocked.CompareExchange(ref statusListeners, value, action2);
		}
		while ((object)action != action2);
	}

	public static void RemoveStatusListener(Action<ErrorCode> listener)
	{
		Action<ErrorCode> action = statusListeners;
		Action<ErrorCode> action2;
		do
		{
			action2 = action;
			Action<ErrorCode> value = (Action<ErrorCode>)Delegate.Remove(action2, listener);
			action = Interlocked.CompareExchange(ref statusListeners, value, action2);
		}
		while ((object)action != action2);
	}

	/// <summary>
	/// Caches the MAC and local IP that SendErrorReport includes. Each value falls back to an empty
	/// string on failure, so reports sent before this runs carry empty values.
	/// </summary>
	public static void LoadSystemInfo()
	{
		try
		{
			macAddress = ProgramHelpers.GetMacAddress();
		}
		catch
		{
			macAddress = string.Empty;
		}
		try
		{
			localIpAddress = ProgramHelpers.GetLocalIpAddress();
		}
		catch
		{
			localIpAddress = string.Empty;
		}
	}

	/// <summary>
	/// Does nothing while HasError is set, when there is no account or server, or when EndpointUrl5
	/// is empty. Exceptions raised while building or starting the post are swallowed.
	/// </summary>
	public static void SendErrorReport(ServerEntry2 server, int reason, string label)
	{
		if (HasError)
		{
			return;
		}
		VpnAccount account = VpnGuard.GetConfig();
		if (account == null || server == null)
		{
			return;
		}
		if (string.IsNullOrEmpty(HostSelector.EndpointUrl5))
		{
			return;
		}
		try
		{
			// The device key is built and capped at 32 characters in the same way as in
			// RemoteApi.SendAsync.
			string text = ProgramHelpers.GetWindowsVersionName() + StringDecoder2.ResolveString(1901927187);
			if (text.Length > 32)
			{
				text = text.Substring(0, 32);
			}
			StringBuilder builder = new StringBuilder(StringDecoder2.ResolveString(1901975353));
			builder.Append(Uri.EscapeDataString(account.username ?? string.Empty))
				.Append(StringDecoder2.ResolveString(1901975368))
				.Append(Uri.EscapeDataString(GetPublicIpAddress()))
				.Append(StringDecoder2.ResolveString(1901975365))
				.Append(Uri.EscapeDataString(localIpAddress ?? string.Empty))
				.Append(StringDecoder2.ResolveString(1901975382))
				.Append(Uri.EscapeDataString(ProgramHelpers.GetDeviceId()))
				.Append(StringDecoder2.ResolveString(1901975396));
			// A non-empty label takes the place of the server's name.
			string name = !string.IsNullOrEmpty(label) ? label : (server.mName ?? string.Empty);
			builder.Append(Uri.EscapeDataString(name))
				.Append(StringDecoder2.ResolveString(1901974669))
				.Append(Uri.EscapeDataString(server.mAddress ?? string.Empty))
				.Append(StringDecoder2.ResolveString(1901974679))
				.Append(Uri.EscapeDataString(GetReasonText(reason)))
				.Append(StringDecoder2.ResolveString(1901974719))
				.Append(StringDecoder2.ResolveString(1901974726))
				.Append(StringDecoder2.ResolveString(1901974739))
				.Append(server.port.ToString())
				.Append(StringDecoder2.ResolveString(1901974759))
				.Append(Uri.EscapeDataString(macAddress ?? string.Empty))
				.Append(StringDecoder2.ResolveString(1901974774))
				.Append(Uri.EscapeDataString(text))
				.Append(StringDecoder2.ResolveString(1901974554))
				.Append('0')
				.Append(StringDecoder2.ResolveString(1901974570))
				.Append('0')
				.Append(StringDecoder2.ResolveString(1901974586))
				.Append(StringDecoder2.ResolveString(1901974603));
			string body = builder.ToString();
			// RequestConnection receives the reply. Its first callback hands the reply to
			// HandleStatus. Its second clears HasError and sends the same report again, which
			// repeats each time that callback fires.
			new WebRequestClient().StartPost(HostSelector.EndpointUrl5, false, body, delegate(string response, bool ok)
			{
				HostSelector.Instance.RequestConnection(response, delegate
				{
					HandleStatus(response);
				}, delegate
				{
					HasError = false;
					SendErrorReport(server, reason, label);
				});
			});
		}
		catch
		{
		}
	}

	/// <summary>
	/// Clears HasError first, then posts an MD5 hex of the username joined to the device id,
	/// together with the username. The reply is ignored.
	/// </summary>
	public static void SendUsageReport()
	{
		HasError = false;
		VpnAccount account = VpnGuard.GetConfig();
		if (account == null || string.IsNullOrEmpty(account.username))
		{
			return;
		}
		if (string.IsNullOrEmpty(HostSelector.EndpointUrl7))
		{
			return;
		}
		try
		{
			string hash = ProgramHelpers.ComputeMd5Hex(account.username + ProgramHelpers.GetDeviceId());
			string body = StringDecoder2.ResolveString(1901961495) + Uri.EscapeDataString(hash) + StringDecoder2.ResolveString(1901961517) + Uri.EscapeDataString(account.username);
			new WebRequestClient().StartPost(HostSelector.EndpointUrl7, false, body, delegate(string response, bool ok)
			{
			});
		}
		catch
		{
		}
	}

	public static void ResetPause()
	{
		HasError = false;
	}

	/// <summary>
	/// A missing status field, an unmapped code or any parse error sets HasError. A recognized code
	/// clears it and notifies the listeners: for example 406 gives Device_LimitExceeded, while 200
	/// maps to null and sets HasError.
	/// </summary>
	private static void HandleStatus(string data)
	{
		try
		{
			JToken jToken = JObject.Parse(data)[StringDecoder2.ResolveString(1901982668)];
			if (jToken == null)
			{
				HasError = true;
				return;
			}
			ErrorCode? status = MapErrorCode(Convert.ToInt32(jToken.ToString()));
			if (status.HasValue)
			{
				HasError = false;
				Action<ErrorCode> action = statusListeners;
				if (action != null)
				{
					action(status.Value);
				}
			}
			else
			{
				HasError = true;
			}
		}
		catch
		{
			HasError = true;
		}
	}

	/// <summary>
	/// Maps 210, 401 and 404 through 413. Any other value, including 402 and 403, returns null.
	/// </summary>
	private static ErrorCode? MapErrorCode(int errorCode)
	{
		switch (errorCode)
		{
		case 210:
			return ErrorCode.Account_Expired;
		case 401:
			return ErrorCode.Device_Error401;
		case 404:
			return ErrorCode.Device_Error404;
		case 405:
			return ErrorCode.Device_Error405;
		case 406:
			return ErrorCode.Device_LimitExceeded;
		case 407:
			return ErrorCode.Device_Error407;
		case 408:
			return ErrorCode.Device_Error408;
		case 409:
			return ErrorCode.Device_Error409;
		case 410:
			return ErrorCode.Device_Error410;
		case 411:
			return ErrorCode.Device_Error411;
		case 412:
			return ErrorCode.Device_Error412;
		case 413:
			return ErrorCode.Account_QuotaExceeded;
		default:
			return null;
		}
	}

	/// <summary>
	/// Codes 1 and 3 get their own texts, and every other value gets a default text.
	/// </summary>
	private static string GetReasonText(int status)
	{
		switch (status)
		{
		case 1:
			return StringDecoder2.ResolveString(1901970586);
		case 3:
			return StringDecoder2.ResolveString(1901979313);
		default:
			return StringDecoder2.ResolveString(1901979269);
		}
	}

	/// <summary>
	/// Never throws: both null and exceptions become an empty string, which is then escaped into
	/// the report.
	/// </summary>
	private static string GetPublicIpAddress()
	{
		try
		{
			return ProgramHelpers.GetPublicIpAddress() ?? string.Empty;
		}
		catch
		{
			return string.Empty;
		}
	}
}

public static class NetworkHelpers
{
	/// <summary>
	/// A literal IP address becomes an IPEndPoint. Anything else becomes a DnsEndPoint subclass so
	/// that the name can be resolved later.
	/// </summary>
	public static EndPoint ToEndPoint(string host, int port)
	{
		IPAddress address;
		if (IPAddress.TryParse(host, out address))
		{
			return new IPEndPoint(address, port);
		}
		return new HostEndPoint(host, port);
	}

	/// <summary>
	/// A null socket is ignored. Shutdown is attempted only while the socket is connected, and a
	/// SocketException there is ignored. Dispose always runs in the finally block.
	/// </summary>
	public static void CloseSocket(this Socket socket)
	{
		if (socket == null)
		{
			return;
		}
		try
		{
			if (socket.Connected)
			{
				socket.Shutdown(SocketShutdown.Both);
			}
		}
		catch (SocketException)
		{
		}
		finally
		{
			socket.Dispose();
		}
	}

	private sealed class HostEndPoint : DnsEndPoint
	{
		public HostEndPoint(string host, int port)
			: base(host, port)
		{
		}

		public HostEndPoint(string host, int port, AddressFamily addressFamily)
			: base(host, port, addressFamily)
		{
		}

		public override string ToString()
		{
			// Joins the host and port with a resolved separator.
			return Host + StringDecoder2.ResolveString(1901984026) + Port.ToString();
		}
	}
}

public sealed class BrowserForm : Form
{
	private IContainer components;

	private WebBrowser webBrowser;

	/// <summary>
	/// Replaces the drop setting and start URL that InitializeComponent assigned.
	/// </summary>
	public BrowserForm()
	{
		InitializeComponent();
		webBrowser.AllowWebBrowserDrop = true;
		webBrowser.Url = new Uri(StringDecoder2.ResolveString(1901955024));
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Sets up the layout: the browser fills a 1130x796 client area, script errors are suppressed,
	/// and the icon is loaded from the form's resources.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(BrowserForm));
		webBrowser = new WebBrowser();
		SuspendLayout();
		webBrowser.AllowWebBrowserDrop = false;
		webBrowser.Dock = DockStyle.Fill;
		webBrowser.Location = new Point(0, 0);
		webBrowser.MinimumSize = new Size(20, 20);
		webBrowser.Name = StringDecoder2.ResolveString(1901954844);
		webBrowser.ScriptErrorsSuppressed = true;
		webBrowser.Size = new Size(1130, 796);
		webBrowser.TabIndex = 0;
		webBrowser.Url = new Uri(StringDecoder2.ResolveString(1901954850), UriKind.Absolute);
		AutoScaleDimensions = new SizeF(12f, 25f);
		AutoScaleMode = AutoScaleMode.Font;
		AutoScroll = true;
		base.ClientSize = new Size(1130, 796);
		base.Controls.Add(webBrowser);
		base.Icon = (Icon)componentResourceManager.GetObject(StringDecoder2.ResolveString(1901975231));
		base.Name = StringDecoder2.ResolveString(1901954248);
		ResumeLayout(false);
	}
}

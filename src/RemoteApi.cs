/*
 * Fetches account data from a remote endpoint in two ways. GetAccountAsync logs in through
 * GoogleLoginClient and sends the returned label and source text. FetchConfigAsync sends a
 * caller-supplied account, with the server value AES-encrypted under the license secret and key.
 * Both first pass CheckNetworkAsync, which sets up hosts while HostSelector.EndpointUrl3 is empty
 * and then requires LicenseValidator2.Activate to succeed. SendAsync posts to EndpointUrl3 and
 * turns the callback into a Task through a TaskCompletionSource. OnInfoReceived parses the reply
 * and completes that task only once HostSelector.Instance.Connect calls one of its callbacks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

internal static class RemoteApi
{
	/// <summary>
	/// Nothing escapes as an exception: cancellation, session errors and any other failure each
	/// become OperationResult.Failure. The refresh flag travels on as the secure argument of
	/// SendAsync and finally reaches AccountService.SaveAccount.
	/// </summary>
	public static async Task<OperationResult> GetAccountAsync(bool refresh)
	{
		try
		{
			// The two strings checked here are later used as the profile and process names, so a
			// blank value stops the call before any network or login work.
			if (string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1902113728)))
			{
				return OperationResult.Failure(StringDecoder2.ResolveString(1902113553));
			}
			if (string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1902112920)))
			{
				return OperationResult.Failure(StringDecoder2.ResolveString(1902112950));
			}
			if (!await CheckNetworkAsync())
			{
				return OperationResult.Failure(StringDecoder2.ResolveString(1902112847));
			}
			ConnectionOptions options = new ConnectionOptions();
			options.SetProfileName(StringDecoder2.ResolveString(1902113728));
			options.SetProcessName(StringDecoder2.ResolveString(1902112920));
			options.SetRegion(StringDecoder2.ResolveString(1901949520));
			options.SetAccountName(StringDecoder2.ResolveString(1901949563));
			ConnectionInfo2 info;
			// The client is disposed as soon as LoginAsync returns, and only the returned info is
			// used after that.
			using (GoogleLoginClient client = new GoogleLoginClient(options))
			{
				info = await client.LoginAsync(CancellationToken.None);
			}
			// A missing source yields an empty server, which OnInfoReceived keeps unless the reply
			// supplies a domain value.
			string server = info.GetSource() != null ? info.GetSource().GetFirstText() : string.Empty;
			return await SendAsync(StringDecoder2.ResolveString(1902113218) + Uri.EscapeDataString(info.GetLabel() ?? string.Empty), server, refresh);
		}
		catch (OperationCanceledException)
		{
			return OperationResult.Failure(StringDecoder2.ResolveString(1902113234));
		}
		catch (SessionException ex)
		{
			return OperationResult.Failure(ex.Message);
		}
		catch (Exception ex)
		{
			return OperationResult.Failure(ex.Message);
		}
	}

	/// <summary>
	/// Every failure is returned as OperationResult.Failure rather than thrown.
	/// </summary>
	public static async Task<OperationResult> FetchConfigAsync(string account, string server, bool secure)
	{
		try
		{
			if (!await CheckNetworkAsync())
			{
				return OperationResult.Failure(StringDecoder2.ResolveString(1902113051));
			}
			string token;
			// When server starts with the resolved prefix, exactly two characters are removed,
			// whatever the prefix's length. OnInfoReceived prepends this same prefix when it
			// builds a cookie.
			if (server == null || !server.StartsWith(StringDecoder2.ResolveString(1901876740), StringComparison.Ordinal))
			{
				token = server ?? string.Empty;
			}
			else
			{
				token = server.Substring(2);
			}
			string encrypted = ProgramHelpers.EncryptAesToBase64(token, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			// The account becomes the fallback server in OnInfoReceived when the reply holds no
			// domain.
			return await SendAsync(StringDecoder2.ResolveString(1901975353) + Uri.EscapeDataString(account ?? string.Empty) + StringDecoder2.ResolveString(1901975969) + Uri.EscapeDataString(encrypted), account, secure);
		}
		catch (Exception ex)
		{
			return OperationResult.Failure(ex.Message);
		}
	}

	private static async Task<bool> CheckNetworkAsync()
	{
		// Host setup runs only while EndpointUrl3 is empty. The URL is checked again afterwards
		// because a success callback does not guarantee it was set. Activation then runs on a
		// thread-pool thread.
		if (string.IsNullOrEmpty(HostSelector.EndpointUrl3))
		{
			if (!await InitializeHostsAsync() || string.IsNullOrEmpty(HostSelector.EndpointUrl3))
			{
				return false;
			}
		}
		return await Task.Run(() => LicenseValidator2.Activate());
	}

	private static Task<bool> InitializeHostsAsync()
	{
		// TrySetResult means that only the first callback, or the catch, decides the result. If
		// InitializeHosts never calls either callback, the task never completes.
		TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
		try
		{
			HostSelector.Instance.InitializeHosts(() => completion.TrySetResult(true), () => completion.TrySetResult(false));
		}
		catch
		{
			completion.TrySetResult(false);
		}
		return completion.Task;
	}

	/// <summary>
	/// The task is returned at once and is completed later by OnInfoReceived, or right away by the
	/// catch if starting the post throws.
	/// </summary>
	private static Task<OperationResult> SendAsync(string query, string account, bool secure)
	{
		TaskCompletionSource<OperationResult> completion = new TaskCompletionSource<OperationResult>();
		try
		{
			string deviceKey = ProgramHelpers.GetWindowsVersionName() + StringDecoder2.ResolveString(1901927187);
			// The device key is capped at 32 characters, so a 40-character value keeps only its
			// first 32.
			if (deviceKey.Length > 32)
			{
				deviceKey = deviceKey.Substring(0, 32);
			}
			string body = query + StringDecoder2.ResolveString(1901974774) + Uri.EscapeDataString(deviceKey);
			// The ok flag from StartPost is ignored, and OnInfoReceived judges the reply only by
			// its content.
			new WebRequestClient().StartPost(HostSelector.EndpointUrl3, false, body, (response, ok) => OnInfoReceived(response, account, secure, completion));
		}
		catch (Exception ex)
		{
			completion.TrySetResult(OperationResult.Failure(ex.Message));
		}
		return completion.Task;
	}

	private static void OnInfoReceived(string response, string account, bool secure, TaskCompletionSource<OperationResult> completion)
	{
		try
		{
			// Decryption is tried only on a non-empty reply after activation succeeds. Replies
			// starting with either resolved prefix are left as they are. If decryption gives a
			// blank result, the untrimmed raw reply is kept.
			if (!string.IsNullOrEmpty(response) && LicenseValidator2.Activate())
			{
				string trimmed = response.Trim();
				if (!trimmed.StartsWith(StringDecoder2.ResolveString(1901977894)) && !trimmed.StartsWith(StringDecoder2.ResolveString(1901978197)))
				{
					string decrypted = ProgramHelpers.DecryptHexGzipPayload(trimmed, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
					if (!string.IsNullOrWhiteSpace(decrypted))
					{
						response = decrypted.Trim();
					}
				}
			}
			string server = account;
			string cookie = string.Empty;
			// Parse or cast errors are swallowed, which leaves server as the account argument and
			// cookie empty. The raw payload still goes on to Connect.
			try
			{
				JArray data = JObject.Parse(response)[StringDecoder2.ResolveString(1901976570)] as JArray;
				if (data != null && data.Count > 0)
				{
					// Only the first array entry is read.
					JObject first = (JObject)data[0];
					string domain = (string)first[StringDecoder2.ResolveString(1902113388)];
					string ports = (string)first[StringDecoder2.ResolveString(1901946680)];
					if (!string.IsNullOrEmpty(domain))
					{
						server = ProgramHelpers.DecryptAesToString(domain, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()).Trim();
					}
					if (!string.IsNullOrEmpty(ports))
					{
						cookie = StringDecoder2.ResolveString(1901876740) + ProgramHelpers.DecryptAesToString(ports, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey()).Trim();
					}
				}
			}
			catch
			{
			}
			string payload = response;
			// The same delegate is passed as both of the first two Connect callbacks, so either
			// path saves the account. A successful save reports status 203, and a failed one
			// reports the store's own error code.
			Action connect = delegate
			{
				ConnectResult stored = AccountService.SaveAccount(payload, server, cookie, secure);
				OperationResult result = stored.Success ? OperationResult.Success(payload) : OperationResult.Failure(stored.ErrorMessage);
				result.statusCode = stored.Success ? 203 : stored.ErrorCode;
				completion.TrySetResult(result);
			};
			// The third callback fails the task with a fixed message. If Connect never calls any
			// of the three, the task stays pending.
			HostSelector.Instance.Connect(payload, connect, connect, () => completion.TrySetResult(OperationResult.Failure(StringDecoder2.ResolveString(1902113395))));
		}
		catch (Exception ex)
		{
			completion.TrySetResult(OperationResult.Failure(ex.Message));
		}
	}
}

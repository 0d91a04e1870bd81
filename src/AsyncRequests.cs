/*
 * Submits a request in three asynchronous stages. SubmitRequestAsync makes sure HostSelector has
 * an endpoint and that license activation succeeds. SendRequestAsync posts the encrypted token,
 * the host and a request id. OnBodyReceived turns the reply into a base URL, connects to it and
 * saves the account. Each stage turns callback APIs into tasks through a TaskCompletionSource, and
 * exceptions raised directly in a stage are caught and returned as OperationResult failures.
 */
using System;
using System.Threading.Tasks;

internal static class AsyncRequests
{
	// Ensures the host list is available and the license is active, then sends the request.
	public static async Task<OperationResult> SubmitRequestAsync(string host, string token, bool useSecure)
	{
		try
		{
			// Hosts are fetched only when EndpointUrl2 is empty. The check repeats after waiting
			// because the success callback alone does not prove that the URL was set.
			if (string.IsNullOrEmpty(HostSelector.EndpointUrl2))
			{
				bool ok = await AsyncRequests.WaitForHostsAsync();
				if (!ok || string.IsNullOrEmpty(HostSelector.EndpointUrl2))
				{
					return OperationResult.Failure(StringDecoder2.ResolveString(1902113136));
				}
			}
			// Activate is synchronous, so it runs on a thread-pool task and the awaiting caller is
			// not blocked.
			bool activated = await Task.Run(() => LicenseValidator2.Activate());
			if (!activated)
			{
				return OperationResult.Failure(StringDecoder2.ResolveString(1902114535));
			}
			return await AsyncRequests.SendRequestAsync(host, token, useSecure);
		}
		catch (Exception ex)
		{
			return OperationResult.Failure(ex.Message);
		}
	}

	/// <summary>
	/// Wraps InitializeHosts' success and failure callbacks in a task that yields true or false.
	/// TrySetResult lets the first of the callbacks or the catch decide, and later calls are
	/// ignored.
	/// </summary>
	private static Task<bool> WaitForHostsAsync()
	{
		TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
		try
		{
			Action action = delegate()
			{
				tcs.TrySetResult(true);
			};
			Action failAction = delegate()
			{
				tcs.TrySetResult(false);
			};
			HostSelector.Instance.InitializeHosts(action, failAction);
		}
		catch
		{
			tcs.TrySetResult(false);
		}
		return tcs.Task;
	}

	private static Task<OperationResult> SendRequestAsync(string host, string token, bool useSecure)
	{
		TaskCompletionSource<OperationResult> completion = new TaskCompletionSource<OperationResult>();
		try
		{
			// The id is capped at 32 characters; for example, a 40-character combination keeps
			// only its first 32.
			string requestId = ProgramHelpers.GetWindowsVersionName() + StringDecoder2.ResolveString(1901927187);
			if (requestId.Length > 32)
			{
				requestId = requestId.Substring(0, 32);
			}
			string paramB64 = ProgramHelpers.EncryptAesToBase64(token, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
			string relativeURL = StringDecoder2.ResolveString(1901975353) + Uri.EscapeDataString(host) + StringDecoder2.ResolveString(1901975969) + Uri.EscapeDataString(paramB64) + StringDecoder2.ResolveString(1901974774) + Uri.EscapeDataString(requestId);
			// The POST completes through its callback, so the task returned below stays pending
			// until OnBodyReceived sets it. The callback's flag argument is ignored.
			new WebRequestClient().StartPost(HostSelector.EndpointUrl2, false, relativeURL, delegate(string body, bool flag)
			{
				AsyncRequests.OnBodyReceived(body, host, token, useSecure, completion);
			});
		}
		catch (Exception ex)
		{
			completion.TrySetResult(OperationResult.Failure(ex.Message));
		}
		return completion.Task;
	}

	// The body is either a plain base URL or an encrypted payload holding it.
	private static void OnBodyReceived(string body, string host, string token, bool useSecure, TaskCompletionSource<OperationResult> completion)
	{
		try
		{
			// Decryption is tried only if the body is non-empty and activation succeeds again. A
			// trimmed body starting with either prefix is taken as a plain base URL. If decryption
			// yields only whitespace, the original untrimmed body is kept.
			if (!string.IsNullOrEmpty(body) && LicenseValidator2.Activate())
			{
				string s = body.Trim();
				if (!s.StartsWith(StringDecoder2.ResolveString(1901977894)) && !s.StartsWith(StringDecoder2.ResolveString(1901978197)))
				{
					string text2 = ProgramHelpers.DecryptHexGzipPayload(s, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
					if (!string.IsNullOrWhiteSpace(text2))
					{
						body = text2.Trim();
					}
				}
			}
			string baseURLtemp = body;
			// The same delegate is passed as both of Connect's first two callbacks, so either
			// outcome saves the account. A successful save reports status 203 with the base URL; a
			// failed save reports its own error code and message.
			Action completeRequest = delegate()
			{
				ConnectResult listLicense = AccountService.SaveAccount(baseURLtemp, host, token, useSecure);
				OperationResult krVal = listLicense.Success ? OperationResult.Success(baseURLtemp) : OperationResult.Failure(listLicense.ErrorMessage);
				krVal.statusCode = (listLicense.Success ? 203 : listLicense.ErrorCode);
				completion.TrySetResult(krVal);
			};
			Action onCancelled = delegate()
			{
				completion.TrySetResult(OperationResult.Failure(StringDecoder2.ResolveString(1902113395)));
			};
			HostSelector.Instance.Connect(baseURLtemp, completeRequest, completeRequest, onCancelled);
		}
		catch (Exception ex)
		{
			completion.TrySetResult(OperationResult.Failure(ex.Message));
		}
	}
}

using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>The signed-in account, as AppSettings stores it.</summary>
internal static class AccountService
{
	private static Action accountChanged;

	public static VpnAccount GetCurrentAccount()
	{
		return AppSettings.GetInstance().GetAccount();
	}

	/// <summary>
	/// Reads the account from the server's answer and keeps it with the user name and password it
	/// was fetched with: stored when remember is set, for this run only otherwise. Listeners hear
	/// of the change.
	/// </summary>
	public static ConnectResult SaveAccount(string payload, string user, string pass, bool remember)
	{
		VpnAccount account;
		try
		{
			account = JsonConvert.DeserializeObject<VpnAccount>(payload);
		}
		catch (JsonException ex)
		{
			return ConnectResult.Fail((int)ErrorCode.Auth_LoginFail_Error, ex.Message);
		}
		if (account == null)
		{
			return ConnectResult.Fail((int)ErrorCode.Auth_LoginFail_Error, "The account answer is empty.");
		}
		account.username = user;
		account.password = pass;
		if (remember)
		{
			if (!AppSettings.GetInstance().SaveAccount(account))
			{
				return ConnectResult.Fail((int)ErrorCode.Auth_GenericAuthError, "The account could not be stored.");
			}
		}
		else
		{
			AppSettings.GetInstance().SetAccountCache(account);
		}
		accountChanged?.Invoke();
		return ConnectResult.Ok(account);
	}

	/// <summary>Adds a listener that hears each time the account is saved.</summary>
	public static void AddAccountChangedListener(Action listener)
	{
		accountChanged += listener;
	}

	/// <summary>Fetches the signed-in account's settings again with its stored credentials.</summary>
	public static Task<OperationResult> RefreshAccountAsync()
	{
		VpnAccount account = GetCurrentAccount();
		if (account == null || string.IsNullOrEmpty(account.username))
		{
			return Task.FromResult(OperationResult.Failure("No account is signed in."));
		}
		return RemoteApi.FetchConfigAsync(account.username, account.password, true);
	}
}

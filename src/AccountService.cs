/// <summary>The signed-in account, as AppSettings stores it.</summary>
internal static class AccountService
{
	public static VpnAccount GetCurrentAccount()
	{
		return AppSettings.GetInstance().GetAccount();
	}
}

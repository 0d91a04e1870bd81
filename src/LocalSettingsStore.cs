using JalraVia.Model;

/// <summary>The local switches NetworkHelper reads and writes, kept in their own file beside the credential store.</summary>
internal static class LocalSettingsStore
{
	private static readonly JsonFileStore store = new JsonFileStore("settings.json");

	public static bool GetBool(string key, bool defaultValue)
	{
		return store.Get(key, defaultValue);
	}

	public static double GetNumber(string key, double defaultValue)
	{
		return store.Get(key, defaultValue);
	}

	public static void SetValue(string key, object value)
	{
		store.Set(key, value, null, null);
	}
}

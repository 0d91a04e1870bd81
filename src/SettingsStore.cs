/*
 * Keeps one process-wide SortState settings object, read from and written to a JSON file in the
 * application's base directory. Until LoadSettings runs, GetSettings returns a fresh default
 * instance. SaveSettings writes indented JSON and silently ignores write errors.
 */
using System.IO;
using Newtonsoft.Json;

public static class SettingsStore
{
	private static readonly string settingsPath;

	private static SortState settings;

	static SettingsStore()
	{
		settingsPath = Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, StringDecoder2.ResolveString(1902100621));
		settings = new SortState();
	}

	public static SortState GetSettings()
	{
		return settings;
	}

	private static void SetSettings(SortState value)
	{
		settings = value;
	}

	public static void LoadSettings()
	{
		if (File.Exists(settingsPath))
		{
			try
			{
				// A file holding JSON null deserializes to null, so the ?? fallback keeps settings
				// non-null; a missing or unreadable file also yields defaults.
				SetSettings(JsonConvert.DeserializeObject<SortState>(File.ReadAllText(settingsPath)) ?? new SortState());
			}
			catch
			{
				SetSettings(new SortState());
			}
		}
		else
		{
			SetSettings(new SortState());
		}
	}

	public static void SaveSettings()
	{
		try
		{
			string value = JsonConvert.SerializeObject(GetSettings(), Formatting.Indented);
			File.WriteAllText(settingsPath, value);
		}
		catch
		{
		}
	}
}

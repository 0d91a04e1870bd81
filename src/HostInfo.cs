using Microsoft.Win32;

/// <summary>The look of the user's desktop, which the web pages follow.</summary>
internal static class HostInfo
{
	/// <summary>True when Windows is set to light app colours (the default when the setting is absent).</summary>
	public static bool IsLightTheme()
	{
		try
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
			{
				object value = key?.GetValue("AppsUseLightTheme");
				return !(value is int) || (int)value != 0;
			}
		}
		catch
		{
			return true;
		}
	}

	/// <summary>True for the alternate (dark) look.</summary>
	public static bool IsAlternate()
	{
		return !IsLightTheme();
	}
}

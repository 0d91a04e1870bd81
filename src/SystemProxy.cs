using System;
using Microsoft.Win32;

/// <summary>Turns the user's system proxy on (global server or PAC script) or off.</summary>
public static class SystemProxy
{
	private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

	public static void Apply(bool enable, bool global, string proxyServer, string pacUrl)
	{
		try
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
			{
				key.SetValue("ProxyEnable", enable && global ? 1 : 0);
				if (enable && global)
				{
					key.SetValue("ProxyServer", proxyServer ?? string.Empty);
					key.DeleteValue("AutoConfigURL", false);
				}
				else if (enable)
				{
					key.SetValue("AutoConfigURL", pacUrl ?? string.Empty);
				}
				else
				{
					key.DeleteValue("AutoConfigURL", false);
				}
			}
		}
		catch (Exception ex)
		{
			throw new ServiceException("System proxy not set", ex);
		}
	}
}

using System.Collections.Generic;

namespace VietPN
{
	/// <summary>The per-profile settings file that SettingsStorage writes as XML.</summary>
	public sealed class OpenVPNManagerSettings
	{
		public List<ProfileSettings> profiles = new List<ProfileSettings>();
	}

	public sealed class ProfileSettings
	{
		public string profileName;

		public ProfileSettings()
		{
		}

		public ProfileSettings(string profileName)
		{
			this.profileName = profileName;
		}
	}
}

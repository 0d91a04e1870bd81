namespace JalraVia.Properties
{
	/// <summary>The application's user settings; it holds none of its own yet, and Upgrade carries an older version's over.</summary>
	internal sealed class Settings : System.Configuration.ApplicationSettingsBase
	{
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings GetDefault()
		{
			return defaultInstance;
		}
	}
}

using System;

/// <summary>A signed-in session: the ID token (label), when it expires, and the profile it came with.</summary>
public sealed class ConnectionInfo2
{
	private string label;

	private DateTimeOffset timestamp;

	private SettingsBag source;

	public string GetLabel()
	{
		return label;
	}

	public void SetLabel(string value)
	{
		label = value;
	}

	public void SetTimestamp(DateTimeOffset value)
	{
		timestamp = value;
	}

	public SettingsBag GetSource()
	{
		return source;
	}

	public void SetSource(SettingsBag value)
	{
		source = value;
	}
}

using System.Windows.Forms;
using OpenVPNUtils;

/// <summary>
/// The log window a connection backend writes its lines to. HiddenMessageForm is the one the
/// program creates: it keeps the lines in LogBuffer and never shows itself.
/// </summary>
public abstract class IStatusReporter : Form
{
	public void AppendLog(LogType type, string message)
	{
		WriteLog(type, message);
	}

	public abstract void WriteLog(LogType type, string message);

	/// <summary>Shows the newest line as the window's caption.</summary>
	protected void ShowCaption(LogType type, string message)
	{
		Text = type + ": " + message;
	}

	public void Reset()
	{
		Text = string.Empty;
	}
}

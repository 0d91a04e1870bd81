using System;
using System.Drawing;

/// <summary>One line of the recent-events log that AppSettings keeps (Logger.LogInfo adds them).</summary>
public sealed class EventRecord
{
	public DateTime Time;

	public string Type;

	public string Message;

	public Color Color;

	public EventRecord(DateTime time, string type, string message, Color color)
	{
		Time = time;
		Type = type;
		Message = message;
		Color = color;
	}
}

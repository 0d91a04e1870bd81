/// <summary>One report attached to a ServerRecord: its kind, an optional label and its text.</summary>
public sealed class ReportEntry
{
	public string Kind;

	public string Label;

	public string Body;
}

/// <summary>
/// An app waiting to be added to the routing list: ProgramHelpers matches a shortcut's target
/// against mFileName and takes mParam and mName for the new entry.
/// </summary>
public sealed class PendingItem
{
	public string mFileName;

	public string mParam;

	public string mName;
}

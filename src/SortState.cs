/// <summary>What SettingsStore keeps: the server list's last sort order (ServerListForm's SortMode, 1 to 3).</summary>
public sealed class SortState
{
	public int LastSortMode = 3;
}

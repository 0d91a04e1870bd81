using System.Collections.Generic;

/// <summary>A stored list of app rules that the exclusion list reads and writes.</summary>
internal interface IEntryStore
{
	List<ServerProfile> GetEntries();

	void SetEntries(List<ServerProfile> entries);
}

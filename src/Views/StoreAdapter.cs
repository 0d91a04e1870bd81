using System.Collections.Generic;

/// <summary>The split-tunnel app rules as an IEntryStore: the routing apps AppSettings keeps.</summary>
internal sealed class StoreAdapter : IEntryStore
{
    public List<ServerProfile> GetEntries()
    {
        return SplitTunnelManager.GetExcludedApps();
    }

    public void SetEntries(List<ServerProfile> entries)
    {
        AppSettings.GetInstance().SetRoutingApps(entries);
    }
}

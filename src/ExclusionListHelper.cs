/*
 * Reads and edits the exclusion entries held by an IEntryStore. Each change fetches the full list
 * with GetEntries, edits it in memory, and writes it back with SetEntries. Catalog profiles are
 * matched by id, and executables by exe_path ignoring case. Adds check for an existing match
 * first, so duplicates are not added. The small matcher classes hold the value being compared so
 * their methods can be passed as predicates.
 */
using System.Collections.Generic;
using System.Linq;

internal static class ExclusionListHelper
{
    /// <summary>
    /// Both methods compare the same way; one serves the duplicate check on add and the other the
    /// removal.
    /// </summary>
    private sealed class IdMatcher
    {
        public AppProfile target;

        internal bool MatchesIdForAdd(ServerProfile entry)
        {
            if (entry != null)
            {
                return entry.id == target.Id;
            }
            return false;
        }

        internal bool MatchesIdForRemove(ServerProfile entry)
        {
            if (entry != null)
            {
                return entry.id == target.Id;
            }
            return false;
        }
    }

    private sealed class PathMatcher
    {
        public ServerProfile pathItem;

        internal bool MatchesPath(ServerProfile entry)
        {
            // OrdinalIgnoreCase makes paths that differ only in letter case count as the same
            // entry.
            return entry != null && string.Equals(entry.exe_path, pathItem.exe_path, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class IdFilter
    {
        public HashSet<string> idSet;

        internal bool ContainsId(ServerProfile entry)
        {
            if (entry != null)
            {
                return idSet.Contains(entry.id);
            }
            return false;
        }
    }

    private sealed class TargetIdFilter
    {
        public AppProfile target;

        internal bool MatchesTargetId(ServerProfile entry)
        {
            if (entry != null)
            {
                return entry.id == target.Id;
            }
            return false;
        }
    }

    public static AppProfile[] GetAppCatalog()
    {
        return RegionCatalog.Regions;
    }

    public static List<ServerProfile> GetExclusions(IEntryStore store)
    {
        // Keeps only the entries for which RegionCatalog.IsCustom returns true.
        return store.GetEntries().Where(RegionCatalog.IsCustom).ToList();
    }

    public static bool ContainsExclusion(IEntryStore store, AppProfile profile)
    {
        TargetIdFilter filter = new TargetIdFilter();
        filter.target = profile;
        // A null profile yields false without reading the store.
        if (filter.target == null)
        {
            return false;
        }
        return store.GetEntries().Any(filter.MatchesTargetId);
    }

    /// <summary>
    /// When excluded is true, adds target.ToProfile() unless an entry with the same id already
    /// exists. When false, removes every entry with that id. The list is written back in both
    /// cases, even when nothing changed.
    /// </summary>
    public static void SetExclusion(IEntryStore store, AppProfile profile, bool excluded)
    {
        IdMatcher matcher = new IdMatcher();
        matcher.target = profile;
        if (matcher.target == null)
        {
            return;
        }
        List<ServerProfile> list = store.GetEntries();
        if (excluded)
        {
            if (!list.Any(matcher.MatchesIdForAdd))
            {
                list.Add(matcher.target.ToProfile());
            }
        }
        else
        {
            list.RemoveAll(matcher.MatchesIdForRemove);
        }
        store.SetEntries(list);
    }

    /// <summary>
    /// Returns the number of entries added. A path is skipped when its rule is null or its exe_path
    /// is already listed, including paths added earlier from the same array. The store is written
    /// only if at least one entry was added.
    /// </summary>
    public static int AddExecutablePaths(IEntryStore store, string[] paths)
    {
        if (paths == null || paths.Length == 0)
        {
            return 0;
        }
        List<ServerProfile> list = store.GetEntries();
        int added = 0;
        foreach (string path in paths)
        {
            PathMatcher matcher = new PathMatcher();
            matcher.pathItem = SplitTunnelManager.CreateAppRule(path);
            if (matcher.pathItem != null && !list.Any(matcher.MatchesPath))
            {
                list.Add(matcher.pathItem);
                added++;
            }
        }
        if (added > 0)
        {
            store.SetEntries(list);
        }
        return added;
    }

    public static void RemoveExclusionsById(IEntryStore store, IEnumerable<string> ids)
    {
        IdFilter filter = new IdFilter();
        // Null or empty ids return without touching the store.
        if (ids == null)
        {
            return;
        }
        // The HashSet drops repeated ids and gives fast lookups inside RemoveAll.
        filter.idSet = new HashSet<string>(ids);
        if (filter.idSet.Count == 0)
        {
            return;
        }
        List<ServerProfile> list = store.GetEntries();
        list.RemoveAll(filter.ContainsId);
        store.SetEntries(list);
    }

    public static string[] SplitPaths(string path, out bool found)
    {
        // found is set by SplitTunnelManager.FindExecutables.
        return SplitTunnelManager.FindExecutables(path, out found);
    }
}

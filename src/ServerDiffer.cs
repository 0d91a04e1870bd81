/*
 * Compares an old and a new server list by server name. New entries go into added, changed or
 * unchanged, and old entries whose name no longer appears go into removed. Names come from
 * GetName, and null entries, empty names and lookups that throw are skipped on both sides. Whether
 * a matched server changed is decided by a 64-bit hash of its fields, not by comparing each field.
 * DiffResult collects the four lists and summarises them.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// So sánh danh sách server cũ với danh sách server mới,
/// phân loại ra các nhóm: mới, mất, thay đổi và không đổi
/// </summary>
public static class ServerDiffer
{
    public static DiffResult Diff(System.Collections.Generic.IList<ServerEntry2> localServer,
                                  System.Collections.Generic.IList<ServerEntry2> serverNew)
    {
        DiffResult taskCompletionSource = new DiffResult();
        // With no new list the result is empty, and no old server is reported as removed.
        if (serverNew == null) return taskCompletionSource;

        string lobby;
        System.Collections.Generic.Dictionary<string, ServerEntry2> dictionary = new System.Collections.Generic.Dictionary<string, ServerEntry2>();
        System.Collections.Generic.HashSet<string> lobbies;
        string lobbyNew;

        if (localServer != null)
        {
            foreach (ServerEntry2 lobbyServer in localServer)
            {
                if (lobbyServer != null)
                {
                    lobby = GetLobby(lobbyServer);
                    if (string.IsNullOrEmpty(lobby)) continue;
                    // Assigning through the indexer means a duplicate old name keeps the last
                    // entry seen.
                    dictionary[lobby] = lobbyServer;
                }
            }
        }
        {
            lobbies = new System.Collections.Generic.HashSet<string>();
            foreach (ServerEntry2 serverInfo in serverNew)
            {
                if (serverInfo == null) continue;
                lobby = GetLobby(serverInfo);
                if (string.IsNullOrEmpty(lobby)) continue;
                // Every valid name in the new list is recorded for the removal pass below.
                _ = lobbies.Add(lobby);
                ServerEntry2 next;
                // An unknown name counts as added. A known name is compared by signature:
                // identical field values go to Unchanged, and a differing password alone sends the
                // entry to Changed. Duplicate new names are each compared against the same old
                // entry.
                if (!dictionary.TryGetValue(lobby, out next))
                {
                    taskCompletionSource.Added.Add(serverInfo);
                }
                else if (GetSignature(next) == GetSignature(serverInfo)) taskCompletionSource.Unchanged.Add(serverInfo);

                else taskCompletionSource.Changed.Add(serverInfo);
            }
            // Removal is judged by name only, so each duplicate of a vanished old name appears in
            // Removed.
            if (localServer != null)
                foreach (ServerEntry2 pingPort in localServer)
                {
                    if (pingPort == null) continue;
                    lobbyNew = GetLobby(pingPort);
                    if (string.IsNullOrEmpty(lobbyNew)) continue;
                    if (!lobbies.Contains(lobbyNew)) taskCompletionSource.Removed.Add(pingPort);
                }
            return taskCompletionSource;
        }
    }

    private static string GetLobby(ServerEntry2 serverInfo)
    {
        // Any exception from GetName becomes null, which callers treat like a missing name.
        try { return serverInfo?.GetName(); } catch { return null; }
    }

    private static ulong GetSignature(ServerEntry2 serverInfo)
    {
        if (serverInfo == null) return 0UL;
        // Fields are joined with '|' so neighbouring values cannot merge; for example, "ab","c"
        // and "a","bc" give different keys.
        System.Text.StringBuilder cacheKey = new System.Text.StringBuilder(384);
        cacheKey.Append(serverInfo.mName ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.mAddress ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.mCountry ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.mPack).Append('|');
        cacheKey.Append(serverInfo.gateway_ip ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.mNote ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.game_only ? StringDecoder2.ResolveString(1901970618) : StringDecoder2.ResolveString(1901971918)).Append('|');
        cacheKey.Append(serverInfo.port).Append('|');
        cacheKey.Append(serverInfo.localport).Append('|');
        cacheKey.Append(serverInfo.method ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.password ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.svNotEncryptSS ?? string.Empty).Append('|');
        cacheKey.Append(serverInfo.favor).Append('|');
        cacheKey.Append(serverInfo.blocked);
        return GetHashKey(cacheKey.ToString());
    }
    private static ulong GetHashKey(string text)
    {
        // 64-bit FNV-1a: each UTF-16 character is XORed in and then multiplied by the FNV prime,
        // with ulong overflow wrapping. An empty string returns the offset basis.
        ulong hash = 14695981039346656037UL;
        for (int index = 0; index < text.Length; index++)
        {
            hash ^= text[index];
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Kết quả so sánh hai danh sách server
    /// </summary>
    public sealed class DiffResult
    {
        public System.Collections.Generic.List<ServerEntry2> Added = new System.Collections.Generic.List<ServerEntry2>();
        public System.Collections.Generic.List<ServerEntry2> Removed = new System.Collections.Generic.List<ServerEntry2>();
        public System.Collections.Generic.List<ServerEntry2> Changed = new System.Collections.Generic.List<ServerEntry2>();
        public System.Collections.Generic.List<ServerEntry2> Unchanged = new System.Collections.Generic.List<ServerEntry2>();

        /// <summary>
        /// Có server mới, mất hoặc thay đổi hay không?
        /// </summary>
        public bool HasChanges()
        {
            // Unchanged entries count toward neither HasChanges nor TotalCount.
            return Added.Count > 0 || Removed.Count > 0 || Changed.Count > 0;
        }

        /// <summary>
        /// Đếm số server mới, mất và thay đổi
        /// </summary>
        public int TotalCount()
        {
            return Added.Count + Removed.Count + Changed.Count;
        }

        public override string ToString()
        {
            return string.Format(StringDecoder2.ResolveString(1901899621), Added.Count, Removed.Count) + string.Format(StringDecoder2.ResolveString(1901898886), Changed.Count, Unchanged.Count);
        }
    }
}

/*
 * Manages multi-hop routing kept in AppSettings as three numbered slots, each holding a server id
 * and a list of app rules keyed by executable path. A slot is ready when its id resolves through
 * FindServer to a server with a non-null name and it has at least one rule. GetSlotInfo computes
 * this, and the counting, summary and active-server helpers reuse it in slot order 1 to 3. Every
 * AppSettings call is wrapped in a catch that swallows exceptions and falls back to 0, false, null
 * or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class VpnServerManager
{
    /// <summary>
    /// One-shot slot request that Connect reads and resets; values outside 1 to 3 make Connect
    /// fail.
    /// </summary>
    internal static int requestedSlot = 0;

    internal static int Connect(string serverId)
    {
        // The request is cleared before validation, so even a rejected call consumes it. The
        // result is the slot on success and 0 otherwise; a failure to store the id is swallowed
        // and still reports the slot.
        var slot = requestedSlot;
        requestedSlot = 0;
        if (slot < 1 || slot > 3 || string.IsNullOrEmpty(serverId))
        {
            return 0;
        }
        try { AppSettings.GetInstance().SetSlotServerId(slot, serverId); } catch { }
        return slot;
    }

    internal static bool IsConnected()
    {
        try { return AppSettings.GetInstance().IsMultiHopEnabled(); } catch { return false; }
    }

    internal static void SetConnection(bool enabled)
    {
        try
        {
            // Enabling multi-hop first turns split tunnelling off; disabling multi-hop leaves
            // split tunnelling unchanged.
            if (enabled && SplitTunnelManager.IsSplitTunnelEnabled())
            {
                SplitTunnelManager.SetSplitTunnel(false);
            }
            AppSettings.GetInstance().SetMultiHopEnabled(enabled);
        }
        catch { }
    }

    internal static bool IsMultihopActive()
    {
        try
        {
            VpnAccount account = AccountService.GetCurrentAccount();
            // True only for a non-null account whose multihop field is 3 and that passes
            // LicenseValidator; any exception gives false.
            return account != null && account.multihop == 3 && LicenseValidator.IsLicensed(account);
        }
        catch { return false; }
    }

    /// <summary>
    /// Exceptions are swallowed, leaving later fields at their defaults, so a failed lookup returns
    /// a non-null SlotInfo that reads as not ready.
    /// </summary>
    internal static SlotInfo GetSlotInfo(int slot)
    {
        var info = new SlotInfo { Slot = slot };
        try
        {
            info.ServerName = AppSettings.GetInstance().GetSlotServerId(slot);
            var list = AppSettings.GetInstance().GetSlotAppItems(slot);
            info.RuleCount = list == null ? 0 : list.Count;
            if (!string.IsNullOrEmpty(info.ServerName))
            {
                var server = FindServer(info.ServerName);
                if (server != null)
                {
                    info.DisplayName = server.mName;
                    info.Country = server.mCountry;
                }
            }
            // Needs both a matched server with a non-null name and at least one rule.
            info.IsReady = info.DisplayName != null && info.RuleCount > 0;
        }
        catch { }
        return info;
    }

    internal static int CountReadySlots()
    {
        var count = 0;
        for (var slot = 1; slot <= 3; slot++)
        {
            if (GetSlotInfo(slot).IsReady)
            {
                count++;
            }
        }
        return count;
    }

    internal static string GetServerNamesSummary()
    {
        var list = new List<string>();
        for (var slot = 1; slot <= 3; slot++)
        {
            var info = GetSlotInfo(slot);
            if (info.IsReady && !string.IsNullOrEmpty(info.DisplayName))
            {
                list.Add(info.DisplayName);
            }
        }
        // Joins the display names of ready slots in slot order with a resolved separator; returns
        // null when none qualify.
        return list.Count <= 0 ? null : string.Join(StringDecoder2.ResolveString(1901975337), list);
    }

    internal static ServerEntry2 GetActiveServer()
    {
        for (var slot = 1; slot <= 3; slot++)
        {
            var info = GetSlotInfo(slot);
            if (info.IsReady)
            {
                return FindServer(info.ServerName);
            }
        }
        return null;
    }

    /// <summary>
    /// Applies the readiness rules inline instead of through GetSlotInfo. A slot is skipped when
    /// reading its id or rules throws, the id is empty, it has no rules, or no server matches. Each
    /// kept slot yields an entry whose profile comes from CreateSettings.
    /// </summary>
    internal static System.Collections.Generic.List<VpnConnector.ServerEntry> GetSlotEntries()
    {
        var list = new System.Collections.Generic.List<VpnConnector.ServerEntry>();
        for (var slot = 1; slot <= 3; slot++)
        {
            string name;
            try { name = AppSettings.GetInstance().GetSlotServerId(slot); } catch { continue; }
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            System.Collections.Generic.List<ServerProfile> hops;
            try { hops = AppSettings.GetInstance().GetSlotAppItems(slot); } catch { continue; }
            if (hops == null || hops.Count == 0)
            {
                continue;
            }
            var server = FindServer(name);
            if (server != null)
            {
                var entry = new VpnConnector.ServerEntry { Slot = slot };
                entry.SetProfile(CreateSettings(server));
                list.Add(entry);
            }
        }
        return list;
    }

    /// <summary>
    /// Matches with case-sensitive == on GetName against ServerService.GetServers(1). Returns null
    /// for an empty name, a null list, no match or any exception.
    /// </summary>
    internal static ServerEntry2 FindServer(string name)
    {
        var filter = new ProfileNameFilter { TargetName = name };
        if (string.IsNullOrEmpty(filter.TargetName))
        {
            return null;
        }

        try
        {
            var models = ServerService.GetServers(1);
            if (models == null)
            {
                return null;
            }
            return models.FirstOrDefault(filter.MatchesName);
        }
        catch { return null; }
    }

    private static AppSettings2 CreateSettings(ServerEntry2 server)
    {
        if (server == null)
        {
            return null;
        }
        var settings = new AppSettings2();
        settings.SetEndpoint(server.mAddress); settings.SetPort(server.port); settings.SetApiKey(server.password); settings.SetToken(server.method);
        // Auto-connect is on when svNotEncryptSS equals a resolved string, ignoring case.
        settings.SetAutoConnect(string.Equals(server.svNotEncryptSS, StringDecoder2.ResolveString(1901982674), StringComparison.OrdinalIgnoreCase));
        settings.SetLanguage(server.mCountry);
        return settings;
    }

    /// <summary>
    /// Never returns null: a missing stored list or a failure gives a fresh empty list.
    /// </summary>
    internal static List<ServerProfile> GetAppRules(int slot)
    {
        try { return AppSettings.GetInstance().GetSlotAppItems(slot) ?? new List<ServerProfile>(); }
        catch { return new List<ServerProfile>(); }
    }

    internal static int AddAppRules(int slot, string[] paths)
    {
        if (paths == null || paths.Length == 0)
        {
            return 0;
        }
        var list = GetAppRules(slot);
        var added = 0;
        // A path is skipped when CreateAppRule returns null or its exe_path already appears,
        // ignoring case. The check covers stored rules and rules added earlier in this loop, so
        // the same path given twice is added once.
        foreach (var file in paths)
        {
            var filter = new ExePathRuleFilter { Rule = SplitTunnelManager.CreateAppRule(file) };
            if (filter.Rule == null || list.Any(filter.IsSameExe))
            {
                continue;
            }
            list.Add(filter.Rule);
            added++;
        }
        // Settings are written only when at least one rule was added; the return value is that
        // count.
        if (added > 0)
        {
            try { AppSettings.GetInstance().SetSlotAppItems(slot, list); } catch { }
        }
        return added;
    }

    internal static void RemoveAppRule(int slot, ServerProfile rule)
    {
        var remover = new ExePathRemover { Rule = rule };
        if (remover.Rule == null)
        {
            return;
        }
        var list = GetAppRules(slot);
        list.RemoveAll(remover.IsSameExe);
        // The list is written back even when no rule matched.
        try { AppSettings.GetInstance().SetSlotAppItems(slot, list); } catch { }
    }

    private sealed class ExePathRuleFilter
    {
        public ServerProfile Rule;

        internal bool IsSameExe(ServerProfile other)
        {
            return other != null && string.Equals(other.exe_path, Rule.exe_path, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class SlotInfo
    {
        internal int Slot;
        internal string ServerName;
        internal string DisplayName;
        internal string Country;
        internal int RuleCount;
        internal bool IsReady;
    }

    private sealed class ProfileNameFilter
    {
        public string TargetName;

        internal bool MatchesName(ServerEntry2 server)
        {
            return server != null && server.GetName() == TargetName;
        }
    }

    private sealed class ExePathRemover
    {
        public ServerProfile Rule;

        internal bool IsSameExe(ServerProfile other)
        {
            return other != null && string.Equals(other.exe_path, Rule.exe_path, StringComparison.OrdinalIgnoreCase);
        }
    }
}

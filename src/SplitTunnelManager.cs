/*
 * Keeps a per-application routing list and a routing mode in AppSettings, and switches a preset
 * split-tunnel configuration on and off. EnableSplitTunnel saves the current mode and list to a
 * JSON state file and confirms the save by reading it back. It then installs DefaultAppNames as
 * the list with mode 2, and DisableSplitTunnel restores the saved values from that file. The
 * editing methods read the list through GetExcludedApps, change the returned list and write the
 * whole list back with SetRoutingApps. Errors from settings, files and JSON are swallowed, so most
 * calls return a default value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using OpenVPNUtils.States;

/// <summary>
/// All members are static and hold no cached state besides the fixed default name list; the state
/// file and AppSettings are read again on each call.
/// </summary>
internal static class SplitTunnelManager
{
    /// <summary>
    /// Each name becomes both the id and the name of a routing entry when split tunnelling is
    /// enabled. One of them is the same string OpenVpnRunner uses as the tunnel executable's file
    /// name.
    /// </summary>
    public static readonly string[] DefaultAppNames = new string[]
    {
        StringDecoder2.ResolveString(1901982783),
        StringDecoder2.ResolveString(1901983113),
        StringDecoder2.ResolveString(1901982800),
        StringDecoder2.ResolveString(1901983209),
        StringDecoder2.ResolveString(1901983139),
        StringDecoder2.ResolveString(1901983181),
        StringDecoder2.ResolveString(1901855777),
        StringDecoder2.ResolveString(1901855798),
        StringDecoder2.ResolveString(1901855812),
        StringDecoder2.ResolveString(1901855830),
        StringDecoder2.ResolveString(1901855866),
        StringDecoder2.ResolveString(1901982987),
        StringDecoder2.ResolveString(1901856143),
        StringDecoder2.ResolveString(1901856150),
        StringDecoder2.ResolveString(1901856187),
        StringDecoder2.ResolveString(1901856195),
        StringDecoder2.ResolveString(1901856209),
        StringDecoder2.ResolveString(1901856251),
        StringDecoder2.ResolveString(1901856002),
        StringDecoder2.ResolveString(1901856023),
        StringDecoder2.ResolveString(1901856057),
        StringDecoder2.ResolveString(1901856077),
        StringDecoder2.ResolveString(1901856082),
        StringDecoder2.ResolveString(1901856108),
        StringDecoder2.ResolveString(1901856113),
        StringDecoder2.ResolveString(1901857413),
        StringDecoder2.ResolveString(1901857455),
        StringDecoder2.ResolveString(1901857456),
        StringDecoder2.ResolveString(1901857478),
        StringDecoder2.ResolveString(1901857513),
        StringDecoder2.ResolveString(1901857524),
        StringDecoder2.ResolveString(1901857305),
        StringDecoder2.ResolveString(1901857321),
        StringDecoder2.ResolveString(1901857337),
        StringDecoder2.ResolveString(1901857352),
        StringDecoder2.ResolveString(1901857374),
        StringDecoder2.ResolveString(1901857382),
        StringDecoder2.ResolveString(1901857666),
        StringDecoder2.ResolveString(1901857687),
        StringDecoder2.ResolveString(1901857723),
        StringDecoder2.ResolveString(1901857738),
        StringDecoder2.ResolveString(1901857748),
        StringDecoder2.ResolveString(1901857782),
        StringDecoder2.ResolveString(1901857562),
        StringDecoder2.ResolveString(1901857568),
        StringDecoder2.ResolveString(1901857589),
        StringDecoder2.ResolveString(1901857618),
        StringDecoder2.ResolveString(1901857632),
        StringDecoder2.ResolveString(1901856911),
        StringDecoder2.ResolveString(1901856915),
        StringDecoder2.ResolveString(1901856935),
        StringDecoder2.ResolveString(1901856968),
        StringDecoder2.ResolveString(1901856983),
        StringDecoder2.ResolveString(1901856998),
        StringDecoder2.ResolveString(1901856783),
        StringDecoder2.ResolveString(1901947581),
        StringDecoder2.ResolveString(1901856797),
        StringDecoder2.ResolveString(1901856803),
        StringDecoder2.ResolveString(1901856822),
        StringDecoder2.ResolveString(1901856861),
        StringDecoder2.ResolveString(1901856871),
        StringDecoder2.ResolveString(1901856884),
        StringDecoder2.ResolveString(1901857183),
        StringDecoder2.ResolveString(1901857189),
        StringDecoder2.ResolveString(1901857204),
        StringDecoder2.ResolveString(1901857243),
        StringDecoder2.ResolveString(1901857259),
        StringDecoder2.ResolveString(1901857273),
        StringDecoder2.ResolveString(1901857035),
        StringDecoder2.ResolveString(1901857052),
        StringDecoder2.ResolveString(1901857059),
        StringDecoder2.ResolveString(1901857096),
        StringDecoder2.ResolveString(1901857130),
        StringDecoder2.ResolveString(1901857139),
        StringDecoder2.ResolveString(1901858459),
        StringDecoder2.ResolveString(1901858470),
        StringDecoder2.ResolveString(1901858507),
        StringDecoder2.ResolveString(1901858514),
        StringDecoder2.ResolveString(1901858535),
        StringDecoder2.ResolveString(1901858319),
        StringDecoder2.ResolveString(1901858323),
        StringDecoder2.ResolveString(1901858339),
        StringDecoder2.ResolveString(1901858355),
        StringDecoder2.ResolveString(1901858369),
        StringDecoder2.ResolveString(1901858384),
        StringDecoder2.ResolveString(1901899226),
        StringDecoder2.ResolveString(1901945565),
        StringDecoder2.ResolveString(1901858403),
        StringDecoder2.ResolveString(1901858423),
    };

    public static AppProfile[] GetAppCatalog()
    {
        return RegionCatalog.Regions;
    }

    public static bool IsFirewallActive()
    {
        // Any nonzero proxy mode counts as active.
        return NetworkHelper.GetProxyMode() != 0;
    }

    public static int GetFirewallMode()
    {
        // Settings errors read as mode 0.
        try { return AppSettings.GetInstance().GetRoutingMode(); } catch { return 0; }
    }

    public static void SetFirewallMode(int mode)
    {
        // Valid modes are 0 to 2 and anything else becomes 0; 2 is accepted only while
        // IsFirewallActive holds. For example 5 stores 0, and 2 with proxy mode 0 also stores 0.
        int value = mode < 0 || mode > 2 ? 0 : mode;
        if (value == 2 && !IsFirewallActive()) value = 0;
        try { AppSettings.GetInstance().SetRoutingMode(value); } catch { }
    }

    public static void EnsureFirewallMode()
    {
        // While split tunnelling is on, mode 2 was set directly by EnableSplitTunnel and is left
        // alone; otherwise a stored mode 2 without an active proxy mode is reset to 0.
        if (IsSplitTunnelEnabled()) return;
        if (!IsFirewallActive() && GetFirewallMode() == 2) SetFirewallMode(0);
    }

    public static bool IsSplitTunnelEnabled()
    {
        // Reads the state file on every call; a missing or unreadable file means disabled.
        return LoadState().enabled;
    }

    public static void SetSplitTunnel(bool enable)
    {
        if (enable) EnableSplitTunnel();
        else DisableSplitTunnel();
    }

    public static void RestoreSplitTunnel()
    {
        try
        {
            // Acts only when multi-hop is off and no state file exists yet, so the preset is
            // applied on first use. Once any state has been saved, even a disabled one, this does
            // nothing.
            if (AppSettings.GetInstance().IsMultiHopEnabled()) return;
            if (!File.Exists(GetStatePath())) EnableSplitTunnel();
        }
        catch { }
    }

    private static void EnableSplitTunnel()
    {
        try
        {
            // Multi-hop blocks enabling. An already enabled state is not snapshotted again, which
            // keeps the first saved mode and list intact.
            if (AppSettings.GetInstance().IsMultiHopEnabled()) return;
            SplitTunnelState state = LoadState();
            if (state.enabled) return;

            state.prev_mode = GetFirewallMode();
            state.prev_apps = GetExcludedApps();
            state.enabled = true;
            SaveState(state);
            // SaveState swallows write errors, so the state is read back. If it did not persist,
            // settings are left unchanged, since there would be nothing to restore them from.
            if (!LoadState().enabled) return;

            // The whole routing list is replaced by the default names, and mode 2 is written
            // directly, bypassing the IsFirewallActive check in SetFirewallMode.
            List<ServerProfile> apps = new List<ServerProfile>(DefaultAppNames.Length);
            foreach (string appName in DefaultAppNames)
            {
                apps.Add(new ServerProfile(appName, appName) { id = appName });
            }
            AppSettings.GetInstance().SetRoutingApps(apps);
            AppSettings.GetInstance().SetRoutingMode(2);
        }
        catch { }
    }

    private static void DisableSplitTunnel()
    {
        try
        {
            SplitTunnelState state = LoadState();
            if (!state.enabled) return;

            // A null saved list restores an empty list. prev_mode stays in the file after
            // disabling; only prev_apps is cleared.
            AppSettings.GetInstance().SetRoutingApps(state.prev_apps ?? new List<ServerProfile>());
            AppSettings.GetInstance().SetRoutingMode(state.prev_mode);
            state.enabled = false;
            state.prev_apps = null;
            SaveState(state);
        }
        catch { }
    }

    private static string GetStatePath()
    {
        // The state file sits in the install directory, or in the application base directory when
        // that lookup fails or returns nothing.
        string dir = null;
        try { dir = ProgramHelpers.GetOpenVpnInstallDir(); } catch { }
        if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
        return Path.Combine(dir, StringDecoder2.ResolveString(1901858688));
    }

    private static SplitTunnelState LoadState()
    {
        // A missing file, empty text, invalid JSON or a JSON null all yield a new state with
        // enabled false, mode 0 and no list.
        try
        {
            string path = GetStatePath();
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject<SplitTunnelState>(json) ?? new SplitTunnelState();
                }
            }
        }
        catch { }
        return new SplitTunnelState();
    }

    private static void SaveState(SplitTunnelState state)
    {
        // Write errors are ignored, so callers that depend on the save must read it back.
        try { File.WriteAllText(GetStatePath(), JsonConvert.SerializeObject(state)); } catch { }
    }

    public static bool IsVpnConnected()
    {
        // Any error reading the state counts as not connected.
        try { return ProgramHelpers.GetConnectionState() == VPNConnectionState.Connected; } catch { return false; }
    }

    public static List<ServerProfile> GetExcludedApps()
    {
        // Never returns null: a null list or a settings error gives an empty list.
        try { return AppSettings.GetInstance().GetRoutingApps() ?? new List<ServerProfile>(); } catch { return new List<ServerProfile>(); }
    }

    public static List<ServerProfile> GetUserAddedApps()
    {
        // Only entries that RegionCatalog.IsCustom accepts are kept.
        return GetExcludedApps().Where(RegionCatalog.IsCustom).ToList();
    }

    public static bool IsAppExcluded(AppProfile app)
    {
        if (app == null) return false;
        // Matching is by id, and null entries are skipped.
        return GetExcludedApps().Any(e => e != null && e.id == app.Id);
    }

    public static void SetAppExcluded(AppProfile app, bool excluded)
    {
        // Adding is skipped when an entry with the same id exists, and removing drops every entry
        // with that id; the list is written back in both cases.
        if (app == null) return;
        List<ServerProfile> all = GetExcludedApps();
        if (excluded)
        {
            if (!all.Any(e => e != null && e.id == app.Id))
                all.Add(app.ToProfile());
        }
        else
        {
            all.RemoveAll(e => e != null && e.id == app.Id);
        }
        try { AppSettings.GetInstance().SetRoutingApps(all); } catch { }
    }

    public static int AddApps(string[] paths)
    {
        // Duplicates are found by exe_path, ignoring case, among both existing entries and ones
        // added earlier in the same call. Empty paths are skipped. Returns how many were added,
        // and settings are written only when that count is above zero.
        if (paths == null || paths.Length == 0) return 0;
        List<ServerProfile> all = GetExcludedApps();
        int added = 0;
        foreach (string p in paths)
        {
            ServerProfile rule = CreateAppRule(p);
            if (rule == null) continue;
            if (all.Any(e => e != null && string.Equals(e.exe_path, rule.exe_path, StringComparison.OrdinalIgnoreCase))) continue;
            all.Add(rule);
            added++;
        }
        if (added > 0)
        {
            try { AppSettings.GetInstance().SetRoutingApps(all); } catch { }
        }
        return added;
    }

    public static string[] FindExecutables(string root, out bool accessDenied)
    {
        accessDenied = false;
        // A missing root gives an empty array with accessDenied false.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new string[0];
        try
        {
            // The recursive search fails as a whole when it is denied access; then accessDenied is
            // set and only the top folder is searched. Other errors give an empty array.
            return Directory.GetFiles(root, StringDecoder2.ResolveString(1901953630), SearchOption.AllDirectories);
        }
        catch (UnauthorizedAccessException)
        {
            accessDenied = true;
            try
            {
                return Directory.GetFiles(root, StringDecoder2.ResolveString(1901953630), SearchOption.TopDirectoryOnly);
            }
            catch { return new string[0]; }
        }
        catch { return new string[0]; }
    }

    public static void RemoveApps(IEnumerable<string> appIds)
    {
        if (appIds == null) return;
        // Duplicate ids collapse, and an empty set writes nothing.
        HashSet<string> ids = new HashSet<string>(appIds);
        if (ids.Count == 0) return;
        List<ServerProfile> all = GetExcludedApps();
        all.RemoveAll(e => e != null && ids.Contains(e.id));
        try { AppSettings.GetInstance().SetRoutingApps(all); } catch { }
    }

    internal static ServerProfile CreateAppRule(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string exePath = path;
        // A path with this suffix is treated as a shortcut and replaced by the first element of
        // its target when that element is non-empty; resolution errors keep the original path.
        if (path.EndsWith(StringDecoder2.ResolveString(1901973671), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string[] target = ProgramHelpers.ReadShortcutTarget(path);
                if (target != null && target.Length > 0 && !string.IsNullOrEmpty(target[0])) exePath = target[0];
            }
            catch { }
        }
        string name = null;
        // The display name is the file name without extension, or the full path when that name is
        // empty.
        try { name = System.IO.Path.GetFileNameWithoutExtension(exePath); } catch { }
        if (string.IsNullOrEmpty(name)) name = exePath;
        // The id combines the current tick count with the first 8 characters of a new GUID, so
        // repeated calls for the same path give different ids.
        return new ServerProfile
        {
            id = DateTime.Now.Ticks.ToString() + StringDecoder2.ResolveString(1901975329) + Guid.NewGuid().ToString(StringDecoder2.ResolveString(1901960687)).Substring(0, 8),
            name = name,
            exe_path = exePath,
            paramter = string.Empty,
            useradd = true
        };
    }

    /// <summary>
    /// Newtonsoft.Json serializes this through its public lowercase properties, whose names are the
    /// keys in the state file; renaming them would make existing files load with default values.
    /// </summary>
    private sealed class SplitTunnelState
    {
        private bool isEnabled;
        private int previousMode;
        private List<ServerProfile> previousApps;

        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public int prev_mode { get { return previousMode; } set { previousMode = value; } }
        public List<ServerProfile> prev_apps { get { return previousApps; } set { previousApps = value; } }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The routing section of the engine's settings, taken from the split-tunnel settings at the time
/// it is made: the routing mode, the apps its rules name and the active server's cipher.
/// </summary>
internal sealed class ConfigTemplate
{
    private readonly int mode;
    private readonly List<ServerProfile> apps;
    private readonly string cipherName;

    private ConfigTemplate(int mode, List<ServerProfile> apps, string cipherName)
    {
        this.mode = mode;
        this.apps = apps ?? new List<ServerProfile>();
        this.cipherName = cipherName ?? string.Empty;
    }

    public static ConfigTemplate GetCurrent()
    {
        AppSettings settings = AppSettings.GetInstance();
        return new ConfigTemplate(settings.GetRoutingMode(), settings.GetRoutingApps(), settings.GetActiveServer()?.method);
    }

    /// <summary>Routing mode 0 sends everything through the tunnel; 1 and 2 apply the app rules.</summary>
    public bool IsActive()
    {
        return mode != 0;
    }

    /// <summary>App rules are enforced only on a Windows that the engine's per-app filter supports.</summary>
    public bool IsFeatureEnabled(bool supportedOs)
    {
        return supportedOs && IsActive() && apps.Count > 0;
    }

    public string GetCipherName()
    {
        return cipherName;
    }

    /// <summary>Writes the rules' apps, each through quote, separated by commas.</summary>
    public void WriteTo(StreamWriter writer, Action<StreamWriter, string> quote)
    {
        WriteApps(writer, quote, apps);
    }

    /// <summary>True when the user added apps of their own to the built-in list.</summary>
    public bool HasOverrides()
    {
        return apps.Any(RegionCatalog.IsCustom);
    }

    public string DescribeOverrides()
    {
        return string.Join(", ", apps.Where(RegionCatalog.IsCustom).Select(GetAppName));
    }

    internal static void WriteApps(StreamWriter writer, Action<StreamWriter, string> quote, List<ServerProfile> apps)
    {
        for (int i = 0; i < apps.Count; i++)
        {
            if (i > 0) writer.Write(',');
            quote(writer, GetAppName(apps[i]));
        }
    }

    internal static string GetAppName(ServerProfile app)
    {
        return string.IsNullOrEmpty(app.exe_path) ? app.name : app.exe_path;
    }
}

/// <summary>The routing section for a multihop connection: the apps of each slot, in slot order.</summary>
internal sealed class MultiProfileFormatter
{
    private readonly List<ServerProfile> apps = new List<ServerProfile>();

    public static MultiProfileFormatter Create(List<int> slots)
    {
        MultiProfileFormatter formatter = new MultiProfileFormatter();
        foreach (int slot in slots)
        {
            formatter.apps.AddRange(AppSettings.GetInstance().GetSlotAppItems(slot));
        }
        return formatter;
    }

    public void WriteTo(StreamWriter writer, Action<StreamWriter, string> quote)
    {
        ConfigTemplate.WriteApps(writer, quote, apps);
    }

    public bool HasOverrides()
    {
        return apps.Any(RegionCatalog.IsCustom);
    }

    public string DescribeOverrides()
    {
        return string.Join(", ", apps.Where(RegionCatalog.IsCustom).Select(ConfigTemplate.GetAppName));
    }
}

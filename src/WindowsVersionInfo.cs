/*
 * Reads Windows version details from the registry once, lazily, and maps them to a WindowsVersion
 * value. LoadVersionInfo fills a VersionInfo from a LocalMachine key and falls back to splitting a
 * dotted version string when no numeric major value is found. DetectVersion then classifies the
 * result by server flag, major and minor version, and build number. All getters read the same
 * cached instance, and RefreshVersionCache swaps in a new Lazy so the next getter call reloads. A
 * failure while reading keeps the partly filled VersionInfo instead of throwing.
 */
using System;
using Microsoft.Win32;

public static class WindowsVersionInfo
{
    /// <summary>
    /// Defaults stand for an unreadable system: numbers 0, an empty product name, and the enum's
    /// default Version.
    /// </summary>
    private sealed class VersionInfo
    {
        public WindowsVersion Version;

        public int BuildNumber;

        public int MajorVersion;

        public int MinorVersion;

        public bool IsServer;

        public string ProductName = string.Empty;

        public string Description = StringDecoder2.ResolveString(1902091766);
    }

    /// <summary>
    /// A Lazy built from a factory alone is thread-safe by default, so concurrent first calls load
    /// only once.
    /// </summary>
    private static Lazy<VersionInfo> cachedInfo = new Lazy<VersionInfo>(LoadVersionInfo);

    public static WindowsVersion GetWindowsVersion()
    {
        return cachedInfo.Value.Version;
    }

    public static string GetProductName()
    {
        return cachedInfo.Value.ProductName;
    }

    public static int GetBuildNumber()
    {
        return cachedInfo.Value.BuildNumber;
    }

    public static int GetMajorVersion()
    {
        return cachedInfo.Value.MajorVersion;
    }

    public static int GetMinorVersion()
    {
        return cachedInfo.Value.MinorVersion;
    }

    public static bool IsServer()
    {
        return cachedInfo.Value.IsServer;
    }

    public static bool IsRunning64Bit()
    {
        // Reports the bitness of the OS, not of this process, so a 32-bit process on 64-bit
        // Windows gets true.
        return Environment.Is64BitOperatingSystem;
    }

    public static bool IsLegacyWindows()
    {
        WindowsVersion result = GetWindowsVersion();
        // True for the XP through 8.1 client values and the Server 2003 through 2012 R2 values.
        return result == WindowsVersion.WindowsXP || result == WindowsVersion.WindowsVista || result == WindowsVersion.Windows7 || result == WindowsVersion.Windows8 || result == WindowsVersion.Windows81 || result == WindowsVersion.WindowsServer2003 || result == WindowsVersion.WindowsServer2008 || result == WindowsVersion.WindowsServer2008R2 || result == WindowsVersion.WindowsServer2012 || result == WindowsVersion.WindowsServer2012R2;
    }

    public static bool IsModernWindows()
    {
        if (!IsLegacyWindows())
        {
            // Unknown counts as neither legacy nor modern.
            return GetWindowsVersion() != WindowsVersion.Unknown;
        }
        return false;
    }

    public static string GetDescription()
    {
        return cachedInfo.Value.Description;
    }

    public static void RefreshVersionCache()
    {
        // Callers already holding the old instance keep it; the registry is read again on the
        // first Value access of the new Lazy.
        cachedInfo = new Lazy<VersionInfo>(LoadVersionInfo);
    }

    private static VersionInfo LoadVersionInfo()
    {
        VersionInfo info = new VersionInfo();
        try
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringDecoder2.ResolveString(1902091544)))
            {
                if (registryKey == null)
                {
                    // A missing key returns the defaults without calling DetectVersion, so Version
                    // and Description keep their initial values.
                    return info;
                }
                info.ProductName = registryKey.GetValue(StringDecoder2.ResolveString(1902091597)) as string ?? string.Empty;
                // The build number is read as a string, with a constant string used when the value
                // is absent. If it does not parse, TryParse leaves BuildNumber at 0.
                int.TryParse(registryKey.GetValue(StringDecoder2.ResolveString(1902091603)) as string ?? StringDecoder2.ResolveString(1901971918), out info.BuildNumber);
                object majorValue = registryKey.GetValue(StringDecoder2.ResolveString(1902091642));
                object minorValue = registryKey.GetValue(StringDecoder2.ResolveString(1902084762));
                // Only values stored as a boxed int are taken; other types leave the field at 0.
                if (majorValue is int major)
                {
                    info.MajorVersion = major;
                }
                if (minorValue is int minor)
                {
                    info.MinorVersion = minor;
                }
                // Fallback when no numeric major was found: a value of "6.3" gives major 6 and
                // minor 3. A part that does not parse sets its field to 0.
                if (info.MajorVersion == 0)
                {
                    string[] parts = (registryKey.GetValue(StringDecoder2.ResolveString(1902084794)) as string ?? StringDecoder2.ResolveString(1901966772)).Split('.');
                    if (parts.Length >= 1)
                    {
                        int.TryParse(parts[0], out info.MajorVersion);
                    }
                    if (parts.Length >= 2)
                    {
                        int.TryParse(parts[1], out info.MinorVersion);
                    }
                }
            }
            // Server detection is a case-insensitive substring test on the product name, so an
            // empty name counts as a client.
            info.IsServer = info.ProductName.IndexOf(StringDecoder2.ResolveString(1901966514), StringComparison.OrdinalIgnoreCase) >= 0;
            info.Version = DetectVersion(info);
            // Uses the product name when present and the enum name otherwise, followed by the
            // build number between two constant strings.
            info.Description = (string.IsNullOrEmpty(info.ProductName) ? (info.Version.ToString() + StringDecoder2.ResolveString(1902084813) + info.BuildNumber.ToString() + StringDecoder2.ResolveString(1901982739)) : (info.ProductName + StringDecoder2.ResolveString(1902084813) + info.BuildNumber.ToString() + StringDecoder2.ResolveString(1901982739)));
        }
        catch (Exception)
        {
        }
        return info;
    }

    /// <summary>
    /// Server and client use the same major and minor pairs, so IsServer must be set before this
    /// runs. Major 10 is split by build number: server build 20348 maps to Server2022, and a client
    /// build of 22000 or above maps to Windows11. Server major 10 below build 14393, and any
    /// unmatched pair, give Unknown.
    /// </summary>
    private static WindowsVersion DetectVersion(VersionInfo info)
    {
        if (info.IsServer)
        {
            if (info.MajorVersion == 5 && info.MinorVersion == 2)
            {
                return WindowsVersion.WindowsServer2003;
            }
            if (info.MajorVersion == 6)
            {
                if (info.MinorVersion == 0)
                {
                    return WindowsVersion.WindowsServer2008;
                }
                if (info.MinorVersion == 1)
                {
                    return WindowsVersion.WindowsServer2008R2;
                }
                if (info.MinorVersion == 2)
                {
                    return WindowsVersion.WindowsServer2012;
                }
                if (info.MinorVersion == 3)
                {
                    return WindowsVersion.WindowsServer2012R2;
                }
            }
            if (info.MajorVersion == 10)
            {
                if (info.BuildNumber >= 26100)
                {
                    return WindowsVersion.WindowsServer2025;
                }
                if (info.BuildNumber >= 20348)
                {
                    return WindowsVersion.WindowsServer2022;
                }
                if (info.BuildNumber >= 17763)
                {
                    return WindowsVersion.WindowsServer2019;
                }
                if (info.BuildNumber >= 14393)
                {
                    return WindowsVersion.WindowsServer2016;
                }
            }
        }
        else
        {
            // On the client path, minor 2 also maps to XP, as minor 1 does.
            if (info.MajorVersion == 5 && (info.MinorVersion == 1 || info.MinorVersion == 2))
            {
                return WindowsVersion.WindowsXP;
            }
            if (info.MajorVersion == 6)
            {
                if (info.MinorVersion == 0)
                {
                    return WindowsVersion.WindowsVista;
                }
                if (info.MinorVersion == 1)
                {
                    return WindowsVersion.Windows7;
                }
                if (info.MinorVersion == 2)
                {
                    return WindowsVersion.Windows8;
                }
                if (info.MinorVersion == 3)
                {
                    return WindowsVersion.Windows81;
                }
            }
            if (info.MajorVersion == 10)
            {
                if (info.BuildNumber >= 22000)
                {
                    return WindowsVersion.Windows11;
                }
                return WindowsVersion.Windows10;
            }
        }
        return WindowsVersion.Unknown;
    }
}

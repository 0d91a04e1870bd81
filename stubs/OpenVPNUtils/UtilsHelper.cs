// Stand-in for the OpenVPN client library (OpenVPNUtils), which can't be had here: only the members
// this program calls, written from its callers. See the README.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenVPNUtils
{
    /// <summary>The levels of the lines the library logs.</summary>
    public enum LogType
    {
        Debug,
        Info,
        Success,
        Log,
        Warning,
        Error
    }

    public static class UtilsHelper
    {
        public delegate void Action();

        public delegate void Action<T>(T arg);

        /// <summary>The folder that holds the shipped profiles; files under it are read, never written.</summary>
        public static readonly string FixedConfigDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

        /// <summary>The openvpn program: the first one on the PATH, or null.</summary>
        public static string LocateOpenVPN()
        {
            string[] names = Path.DirectorySeparatorChar == '\\' ? new[] { "openvpn.exe" } : new[] { "openvpn" };
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                foreach (string name in names)
                {
                    try
                    {
                        string path = Path.Combine(dir.Trim('"'), name);
                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>The folder the service reads its profiles from: "config" beside the openvpn program.</summary>
        public static string LocateOpenVPNServiceDir()
        {
            string exe = LocateOpenVPN();
            if (exe == null)
            {
                return null;
            }
            string dir = Path.GetDirectoryName(exe);
            string parent = Path.GetDirectoryName(dir);
            return Path.Combine(parent ?? dir, "config");
        }

        /// <summary>Adds every *.ovpn (and *.conf) profile under dir to files; recursive walks the subfolders.</summary>
        public static void GetConfigFiles(DirectoryInfo dir, List<string> files, string version, bool recursive)
        {
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(dir.FullName);
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                string ext = file.Extension.ToLowerInvariant();
                if (ext == ".ovpn" || ext == ".conf")
                {
                    files.Add(file.FullName);
                }
            }
            if (recursive)
            {
                foreach (DirectoryInfo sub in dir.GetDirectories())
                {
                    GetConfigFiles(sub, files, version, true);
                }
            }
        }
    }
}

namespace OpenVPNUtils.States
{
    /// <summary>The states a connection passes through, as OpenVPN's management interface reports them.</summary>
    public enum VPNConnectionState
    {
        UNKNOWN,
        Initializing,
        Connecting,
        Connected,
        Running,
        Disconnecting,
        Stopping,
        Stopped,
        Disabled,
        Error
    }
}

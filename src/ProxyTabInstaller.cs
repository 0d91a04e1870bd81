using System;
using System.Drawing;
using System.Windows.Forms;

public static class ProxyTabInstaller
{
    /// <summary>
    /// These are public mutable statics read once per InstallTab. Changing them later does not
    /// affect a tab that already exists.
    /// </summary>
    public static string ServerHost = StringDecoder2.ResolveString(1902105705);
    public static int ServerPort = 52820;
    public static string ServerUser = StringDecoder2.ResolveString(1902105715);
    public static string ServerPassword = StringDecoder2.ResolveString(1902105742);

    public static void InstallTab(Control host, Control parentControl)
    {
        if (host == null) throw new ArgumentNullException(StringDecoder2.ResolveString(1902090076), StringDecoder2.ResolveString(1902090089));
        if (parentControl == null) throw new ArgumentNullException(StringDecoder2.ResolveString(1902089426), StringDecoder2.ResolveString(1902089455));

        // The host may be any control. A host that is not a TabControl gets the page as a plain
        // child control.
        TabControl hostTabs = host as TabControl;

        // Calling this twice does nothing the second time. If the tab's Name already exists,
        // neither the tab nor the button is added again.
        if (hostTabs != null ? hostTabs.TabPages.ContainsKey(StringDecoder2.ResolveString(1902089272)) : host.Controls.ContainsKey(StringDecoder2.ResolveString(1902089272)))
            return;

        TabPage tab = new TabPage(StringDecoder2.ResolveString(1902105742))
        {
            Name = StringDecoder2.ResolveString(1902089272),
            BackColor = Color.FromArgb(233, 233, 233)
        };
        // The control receives the server values at creation.
        tab.Controls.Add(new PeerListControl(ServerHost, ServerPort, ServerUser, ServerPassword) { Dock = DockStyle.Fill });
        if (hostTabs != null) hostTabs.TabPages.Add(tab);
        else host.Controls.Add(tab);

        Color activeColor = ColorTranslator.FromHtml(StringDecoder2.ResolveString(1901976369));

        // Fixed size and position in parentControl coordinates, with no anchoring.
        Button toggle = new Button
        {
            Name = StringDecoder2.ResolveString(1902089294),
            Text = StringDecoder2.ResolveString(1902105742),
            AutoSize = false,
            Size = new Size(150, 65),
            Location = new Point(510, 9),
            BackColor = Color.White,
            ForeColor = Color.Black,
            FlatStyle = FlatStyle.Flat,
            Font = new Font(StringDecoder2.ResolveString(1901973582), 9F),
            UseVisualStyleBackColor = false,
            ImeMode = ImeMode.NoControl
        };
        toggle.FlatAppearance.BorderSize = 0;

        toggle.Click += (s, e) =>
        {
            if (hostTabs != null) hostTabs.SelectedTab = tab;
            else tab.BringToFront();
            // Only Buttons that are direct children of parentControl are recoloured. The clicked
            // one is highlighted and the rest are reset.
            foreach (Control control in parentControl.Controls)
            {
                if (control is Button btn)
                {
                    if (btn == toggle)
                    {
                        btn.BackColor = activeColor;
                        btn.ForeColor = Color.White;
                    }
                    else
                    {
                        btn.BackColor = SystemColors.ActiveBorder;
                        btn.ForeColor = Color.Black;
                    }
                }
            }
        };

        // For a host that is not a TabControl, nothing here clears the highlight.
        if (hostTabs != null)
        {
            hostTabs.SelectedIndexChanged += (s, e) =>
            {
                // Resets only when another tab is selected. Selecting this tab by other means does
                // not highlight the button.
                if (hostTabs.SelectedTab != tab)
                {
                    toggle.BackColor = SystemColors.ActiveBorder;
                    toggle.ForeColor = Color.Black;
                }
            };
        }

        parentControl.Controls.Add(toggle);
        // Puts the button at the top of the z-order so controls overlapping its position do not
        // cover it.
        toggle.BringToFront();
    }
}
internal sealed class KeyHolder
{
    public JwkKey[] Keys { get; set; }
}
public sealed class Logger
{
    public static string LogPath;
    private static System.IO.FileStream _stream;
    private static TimestampedWriter _writer;

    public static bool Initialize()
    {
        try
        {
            LogPath = EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984623));
            // Append mode creates the file if it is missing. Only IOException is caught, so other
            // exceptions propagate.
            _stream = new System.IO.FileStream(LogPath, System.IO.FileMode.Append);
            _writer = new TimestampedWriter(_stream);
            _writer.AutoFlush = true;
            // Both standard output and standard error go to the same file. With AutoFlush on, each
            // write reaches the file immediately.
            Console.SetOut(_writer);
            Console.SetError(_writer);
            return true;
        }

        catch (System.IO.IOException ex)
        {
            Console.WriteLine(ex.ToString());
            return false;
        }
    }

    private static void Write(object message)
    {

    }

    public static void LogInfo(object message)
    {
        Write(StringDecoder2.ResolveString(1901984638) + message);
        // message must not be null, because ToString is called on it.
        AppSettings.GetInstance().AddRecentEvent(new EventRecord(DateTime.Now, OpenVPNUtils.LogType.Info.ToString(), message.ToString(), Color.Green));
    }

    public static void LogTrace(object message)
    {
        Write(message);

    }

    public static void Rotate()
    {
        // Requires a prior successful Initialize, because otherwise the fields are null. The
        // writer is closed before its stream, then the file is deleted and reopened empty.
        _writer.Close();
        _writer.Dispose();
        _stream.Close();
        _stream.Dispose();
        System.IO.File.Delete(LogPath);
        Initialize();
    }

    /// <summary>
    /// Calls to these methods, including evaluation of their arguments, are removed from caller
    /// builds without DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void DebugLog(object message)
    {
        Write(StringDecoder2.ResolveString(1901983883) + message);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void DebugDump(string title, byte[] data, int length)
    {
        var sb = new System.Text.StringBuilder(System.Environment.NewLine + title + StringDecoder2.ResolveString(1901983872));
        // length must be at least 1 and at most data.Length. The last byte uses its own format.
        for (int i = 0; i < length - 1; i++) sb.Append(string.Format(StringDecoder2.ResolveString(1901983903), data[i]));
        sb.Append(string.Format(StringDecoder2.ResolveString(1901983918), data[length - 1]));
        sb.Append(System.Environment.NewLine);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void DebugEndPoints(System.Net.EndPoint local, System.Net.EndPoint remote, int length, string source, string target)
    {

    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void DebugSocket(System.Net.Sockets.Socket socket, int length, string source, string target)
    {

    }

    public static void LogSocketException(Exception exception)
    {
        if (exception is System.Net.Sockets.SocketException socketEx)
        {
            // These socket errors mean a dropped or timed-out connection and are not traced. Any
            // other SocketException is traced.
            if (socketEx.SocketErrorCode != System.Net.Sockets.SocketError.ConnectionAborted
                    && socketEx.SocketErrorCode != System.Net.Sockets.SocketError.ConnectionReset
                    && socketEx.SocketErrorCode != System.Net.Sockets.SocketError.NotConnected
                    && socketEx.SocketErrorCode != System.Net.Sockets.SocketError.HostUnreachable
                    && socketEx.SocketErrorCode != System.Net.Sockets.SocketError.TimedOut)
                LogTrace(exception);
            return;
        }

        if (exception is System.ObjectDisposedException)
            return;

        if (exception is System.ComponentModel.Win32Exception wex)
        {
            if (wex.ErrorCode == unchecked((int)0x80004005))
                return;
            LogTrace(exception);
            return;
        }

        LogTrace(exception);
    }
}
public sealed class Credentials
{
    public string username { get; set; }
    public string password { get; set; }
}
internal static class VpnGuard
{
    public static bool IsVpnReady()
    {
        try
        {
            // Any exception from the settings is treated as not ready.
            if (!AppSettings.GetInstance().HasCredentials()) return false;
            return AppSettings.GetInstance().GetAccount() != null;
        }
        catch { return false; }
    }

    public static VpnAccount GetConfig()
    {
        // Returns null when not ready or when the read fails.
        if (!IsVpnReady()) return null;
        try
        {
            return AppSettings.GetInstance().GetAccount();
        }
        catch { return null; }
    }

    /// <summary>
    /// Exactly one branch runs, and either callback may be null.
    /// </summary>
    public static void RunIfReady(Action onReady, Action onNotReady)
    {
        if (IsVpnReady())
        {
            if (onReady != null) onReady();
        }
        else
        {
            if (onNotReady != null) onNotReady();
        }
    }
}
public sealed class TunnelSettings
{
    private int mConnectTimeoutMs = 300;
    private int mReadTimeoutMs = 3000;
    private bool mSkipPrivate = true;
    private bool mSkipBadPorts = true;
    private ushort[] mBadPorts = { 23, 25, 465, 587, 3389, 5900, 5901, 5902, 5903 };

    /// <summary>
    /// Defaults: poll interval 300, timeout 3000, and KeepAlive and AllowLocalTraffic both true.
    /// </summary>
    public int GetPollInterval() => mConnectTimeoutMs;
    public void SetPollInterval(int e) { mConnectTimeoutMs = e; }
    public int GetTimeout() => mReadTimeoutMs;
    public void SetTimeout(int e) { mReadTimeoutMs = e; }
    public bool GetKeepAlive() => mSkipPrivate;
    public void SetKeepAlive(bool e) { mSkipPrivate = e; }
    public bool GetAllowLocalTraffic() => mSkipBadPorts;
    public void SetAllowLocalTraffic(bool e) { mSkipBadPorts = e; }
    /// <summary>
    /// Returns the live array, so changes by a caller affect this instance.
    /// </summary>
    public ushort[] GetBlockedPorts() => mBadPorts;
    public void SetBlockedPorts(ushort[] e) { mBadPorts = e; }

    public static TunnelSettings CreateDefault()
    {
        return new TunnelSettings();
    }

    public TunnelSettings Clone()
    {
        // The port array is copied so a clone never shares it. A null array stays null.
        ushort[] badPortsCopy = null;
        if (GetBlockedPorts() != null)
        {
            badPortsCopy = new ushort[GetBlockedPorts().Length];
            Array.Copy(GetBlockedPorts(), badPortsCopy, GetBlockedPorts().Length);
        }

        TunnelSettings copy = new TunnelSettings();
        copy.SetPollInterval(GetPollInterval());
        copy.SetTimeout(GetTimeout());
        copy.SetKeepAlive(GetKeepAlive());
        copy.SetAllowLocalTraffic(GetAllowLocalTraffic());
        copy.SetBlockedPorts(badPortsCopy);
        return copy;
    }
}
public sealed class ConnectResult
{
    public bool Success;
    public int ErrorCode;
    public string ErrorMessage;
    public VpnAccount Config;

    /// <summary>
    /// ErrorCode stays 0 and ErrorMessage stays null on success.
    /// </summary>
    public static ConnectResult Ok(VpnAccount e)
    {
        return new ConnectResult { Success = true, Config = e };
    }

    public static ConnectResult Fail(int e, string n)
    {
        return new ConnectResult { Success = false, ErrorCode = e, ErrorMessage = n };
    }
}
public sealed class AppProfile
{
    private readonly string _name;
    private readonly string _exePath;
    private readonly string _id;

    public AppProfile(string e, string n)
    {
        if (string.IsNullOrEmpty(e))
            throw new ArgumentException(StringDecoder2.ResolveString(1901982916));

        if (string.IsNullOrEmpty(n))
            throw new ArgumentException(StringDecoder2.ResolveString(1901982956));

        _name = e;
        // The path is lowercased, so "C:\A.exe" and "c:\a.exe" give the same Id.
        _exePath = n.ToLowerInvariant();
        _id = StringDecoder2.ResolveString(1901982964) + GetExePath();
    }
    public string GetName()
    {
        return _name;
    }
    public string GetExePath()
    {
        return _exePath;
    }
    public string Id => _id;
    /// <summary>
    /// Builds a new ServerProfile on each call.
    /// </summary>
    public ServerProfile ToProfile()
    {
        return new ServerProfile()
        {
            id = Id,
            name = GetName(),
            exe_path = GetExePath(),
            paramter = string.Empty,
            useradd = false,
        };
    }

    public override string ToString()
    {
        return GetName() + StringDecoder2.ResolveString(1901982726) + GetExePath() + StringDecoder2.ResolveString(1901982739);
    }
}
sealed class ServerRecord
{
    public int Id;
    public string Name, Country, Type, Address;
    public bool IsEnabled;
    public string PublicKey, PrivateKey, Endpoint, Notes;
    public System.Collections.Generic.List<ReportEntry> Reports = new System.Collections.Generic.List<ReportEntry>();

    /// <summary>
    /// Ordinal comparison that ignores case. A null Type gives false.
    /// </summary>
    public bool IsSameType() => string.Equals(Type, StringDecoder2.ResolveString(1901872130), StringComparison.OrdinalIgnoreCase);

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JalraVia;
using VietPN;

public static class KeyFactory
{
    /// <summary>
    /// Returns null unless the resolved hex string decodes to exactly 32 bytes (64 hex digits). A
    /// decoded array of any other length is zeroed before it is dropped.
    /// </summary>
    public static SecureKey CreateKey(ServerEntry2 server)
    {
        var key = ParseHex(StringDecoder2.ResolveString(1901954397));
        if (key == null || key.Length != 32)
        {
            if (key != null)
            {
                ClearBytes(key);
            }
            return null;
        }
        return new SecureKey(1001uL, key);
    }

    /// <summary>
    /// Two hex digits per byte: "0aFF" gives {0x0A, 0xFF}. Null or empty input, an odd length, or
    /// any pair that fails to parse as hex returns null.
    /// </summary>
    private static byte[] ParseHex(string hex)
    {
        if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0)
        {
            return null;
        }
        var length = hex.Length / 2;
        var bytes = new byte[length];
        for (var i = 0; i < length; i++)
        {
            byte value;
            if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return null;
            }
            bytes[i] = value;
        }
        return bytes;
    }

    private static void ClearBytes(byte[] bytes)
    {
        if (bytes == null)
        {
            return;
        }
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = 0;
        }
    }
}


/// <summary>
/// Plain data holder in two shapes: a fixed Count, or a Start, Step and End range. Fields a
/// constructor does not set stay 0.
/// </summary>
public sealed class EndpointSettings
{
    public int Port;

    public int Count;

    public int Start;

    public int End;

    public int Step;

    public int Flags;

    public string Name;

    public EndpointSettings(string name, int port, int count, int flags)
    {
        Port = port;
        Count = count;
        Flags = flags;
        Name = name;
    }

    /// <summary>
    /// Nameless constructors set Name to an empty string, not null.
    /// </summary>
    public EndpointSettings(int port, int count, int flags)
    {
        Port = port;
        Count = count;
        Flags = flags;
        Name = string.Empty;
    }

    /// <summary>
    /// Parameters come in the order start, step, end, unlike the field order Start, End, Step, so
    /// positional arguments must follow the parameter list.
    /// </summary>
    public EndpointSettings(string name, int port, int start, int step, int end, int flags)
    {
        Port = port;
        Start = start;
        Step = step;
        End = end;
        Flags = flags;
        Name = name;
    }

    public EndpointSettings(int port, int start, int step, int end, int flags)
    {
        Port = port;
        Start = start;
        Step = step;
        End = end;
        Flags = flags;
        Name = string.Empty;
    }
}

/// <summary>
/// While Text is empty, turns on UserPaint and draws the placeholder text in the placeholder
/// colour. Once text exists, UserPaint is switched off again. The state is rechecked on
/// TextChanged, on LostFocus and once when the control is created.
/// </summary>
internal sealed class PlaceholderTextBox : TextBox
{
    /// <summary>
    /// Copy of the font taken while the placeholder shows, reapplied when it hides.
    /// </summary>
    private Font savedFont;
    private bool showingPlaceholder;
    private Color placeholderColor = Color.Gray;
    private string placeholderText = StringDecoder2.ResolveString(1902091751);
    public PlaceholderTextBox()
    {
        AttachHandlers(true);
    }

    public Color GetPlaceholderColor()
    {
        return placeholderColor;
    }

    public void SetPlaceholderColor(Color color)
    {
        placeholderColor = color;
        this.Invalidate();
    }

    public string GetPlaceholderText()
    {
        return placeholderText;
    }

    public void SetPlaceholderText(string text)
    {
        placeholderText = text;
        this.Invalidate();
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        UpdatePlaceholder(null, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var font = new Font(this.Font.FontFamily, this.Font.Size, this.Font.Style, this.Font.Unit);
        var brush = new SolidBrush(GetPlaceholderColor());
        // Draws at (0, 0) in the placeholder colour, whichever string is chosen, before the base
        // painting runs.
        e.Graphics.DrawString(showingPlaceholder ? GetPlaceholderText() : this.Text, font, brush, new PointF(0f, 0f));
        base.OnPaint(e);
    }

    private void AttachHandlers(bool attach)
    {
        if (attach)
        {
            this.TextChanged += UpdatePlaceholder;
            // There is no GotFocus hook, so the placeholder stays visible while an empty box has
            // focus.
            this.LostFocus += UpdatePlaceholder;
            this.FontChanged += OnFontChangedHandler;
        }
    }

    private void UpdatePlaceholder(object sender, EventArgs args)
    {
        if (this.Text.Length > 0)
        {
            HidePlaceholder();
            return;
        }
        ShowPlaceholder();
    }

    private void ShowPlaceholder()
    {
        // Snapshot lets HidePlaceholder restore the font later; Refresh repaints at once instead
        // of waiting for invalidation.
        savedFont = new Font(this.Font.FontFamily, this.Font.Size, this.Font.Style, this.Font.Unit);
        this.SetStyle(ControlStyles.UserPaint, true);
        showingPlaceholder = true;
        this.Refresh();
    }

    private void HidePlaceholder()
    {
        // The flag is cleared before Font is reassigned, so any FontChanged raised by that
        // assignment does not recapture savedFont or repaint.
        showingPlaceholder = false;
        this.SetStyle(ControlStyles.UserPaint, false);
        if (savedFont != null)
        {
            this.Font = new Font(savedFont.FontFamily, savedFont.Size, savedFont.Style, savedFont.Unit);
        }
    }

    private void OnFontChangedHandler(object sender, EventArgs args)
    {
        // Keeps savedFont in step with font changes made while the placeholder shows, so hiding it
        // restores the newest font.
        if (showingPlaceholder)
        {
            savedFont = new Font(this.Font.FontFamily, this.Font.Size, this.Font.Style, this.Font.Unit);
            this.Refresh();
        }
    }
}

/// <summary>
/// Lazily created singleton holding one OpenVPNManagerSettings object, read from a file under
/// LocalApplicationData. Changes reach disk only after a caller sets isDirty and then calls Save.
/// </summary>
internal sealed class SettingsStore2
{
    private static SettingsStore2 instance;

    public bool isDirty;

    private OpenVPNManagerSettings settings;

    private SettingsStorage storage = new SettingsStorage();

    private SettingsStore2()
    {
    }

    public static SettingsStore2 GetInstance()
    {
        // The first call creates and loads the instance; later calls reuse it.
        if (instance == null)
        {
            instance = new SettingsStore2();
            instance.Load();
        }
        return instance;
    }

    private string GetSettingsPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + StringDecoder2.ResolveString(1901898916);
    }

    private void Load()
    {
        // A missing file gives new default settings instead of an error; whatever LoadSettings
        // returns is kept as is.
        if (File.Exists(GetSettingsPath()))
        {
            settings = storage.LoadSettings(GetSettingsPath());
            return;
        }
        settings = new OpenVPNManagerSettings();
    }

    public void Save()
    {
        // Writes only when isDirty is set and clears the flag afterwards; if SaveSettings throws,
        // the flag stays set.
        if (isDirty)
        {
            storage.SaveSettings(GetSettingsPath(), settings);
            isDirty = false;
        }
    }

    /// <summary>
    /// Looks up by exact name and appends a new profile when none matches. Neither branch sets
    /// isDirty, so a new profile is written only after a caller marks the store dirty.
    /// </summary>
    public ProfileSettings GetOrAddProfile(string profileName)
    {
        if (settings.profiles == null)
        {
            settings.profiles = new List<ProfileSettings>();
        }
        foreach (var item in settings.profiles)
        {
            if (item.profileName == profileName)
            {
                return item;
            }
        }
        var profileSettings = new ProfileSettings(profileName);
        settings.profiles.Add(profileSettings);
        return profileSettings;
    }
}

public static class HttpClientHelper
{
    public static void SendRequestAsync(string url, string body, bool flag, Action<string, bool> callback)
    {
        // A null body is sent as an empty string; the outcome arrives through callback from
        // WebRequestClient.
        new WebRequestClient().StartPost(url, flag, body ?? string.Empty, callback);
    }

    /// <summary>
    /// Blocking request that sends body as UTF-8 and returns the response body as UTF-8 text. An
    /// empty url or any failure gives an empty string. An HTTP error with a readable body instead
    /// returns that body, so the return value alone does not distinguish errors from success.
    /// </summary>
    public static string PostRequest(string url, string body, int timeout)
    {
        string result;
        if (string.IsNullOrEmpty(url))
        {
            result = string.Empty;
        }
        else
        {
            if (body == null)
            {
                body = string.Empty;
            }
            try
            {
                // This setting is process-wide, so it also applies to every later request that
                // goes through ServicePointManager.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = StringDecoder2.ResolveString(1901980335);
                httpWebRequest.ContentType = StringDecoder2.ResolveString(1901975461);
                httpWebRequest.KeepAlive = false;
                httpWebRequest.ProtocolVersion = HttpVersion.Version11;
                httpWebRequest.ServicePoint.Expect100Continue = false;
                // timeout, in milliseconds, bounds both getting the response and each stream read
                // or write.
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ReadWriteTimeout = timeout;
                var bytes = Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the string length, and is set before
                // the request stream is opened.
                httpWebRequest.ContentLength = bytes.Length;
                // Headers are applied after the length is set and also receive the body.
                ApplyDefaultHeaders(httpWebRequest, body);
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var stream2 = httpWebResponse.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(stream2, Encoding.UTF8))
                        {
                            result = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // The error response and its stream are disposed in finally blocks even after the
                // early return. A failure while reading falls through to the empty result.
                if (ex.Response != null)
                {
                    try
                    {
                        var httpWebResponse2 = (HttpWebResponse)ex.Response;
                        try
                        {
                            var stream3 = httpWebResponse2.GetResponseStream();
                            try
                            {
                                if (stream3 != null)
                                {
                                    using (var streamReader2 = new StreamReader(stream3, Encoding.UTF8))
                                    {
                                        return streamReader2.ReadToEnd();
                                    }
                                }
                            }
                            finally
                            {
                                if (stream3 != null)
                                {
                                    stream3.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            if (httpWebResponse2 != null)
                            {
                                httpWebResponse2.Dispose();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                result = string.Empty;
            }
            catch (Exception)
            {
                result = string.Empty;
            }
        }
        return result;
    }

    public static void ApplyDefaultHeaders(HttpWebRequest request, string body)
    {
        RequestHeaders.ApplyHeaders(request, body ?? string.Empty, StringDecoder2.ResolveString(1901975517));
    }
}

/// <summary>
/// Wraps one Windows job object created with the kill-on-job-close limit. Windows terminates
/// processes assigned by AddProcess when the last handle to the job closes, which includes this
/// process exiting. The handle lives in a static field and is closed in this class only when
/// setting the limit fails.
/// </summary>
static class ChildProcessJob
{
    #region kernel32 structs for SetInformationJobObject
    /// <summary>
    /// Sequential layouts matching the kernel32 basic and extended limit structures; their field
    /// order and sizes decide the length passed to SetInformationJobObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimitInformation
    {
        public Int64 PerProcessUserTimeLimit;
        public Int64 PerJobUserTimeLimit;
        public UInt32 LimitFlags;
        public UIntPtr MinimumWorkingSetSize;
        public UIntPtr MaximumWorkingSetSize;
        public UInt32 ActiveProcessLimit;
        public Int64 Affinity;
        public UInt32 PriorityClass;
        public UInt32 SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public UInt64 ReadOperationCount;
        public UInt64 WriteOperationCount;
        public UInt64 OtherOperationCount;
        public UInt64 ReadTransferCount;
        public UInt64 WriteTransferCount;
        public UInt64 OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimitInformation
    {
        public BasicLimitInformation BasicInfo;
        public IoCounters IoInfo;
        public UIntPtr ProcessMemoryLimit;
        public UIntPtr JobMemoryLimit;
        public UIntPtr PeakProcessMemoryUsed;
        public UIntPtr PeakJobMemoryUsed;
    }
    #endregion

    [DllImport("kernel32.dll", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

    [DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info, uint length);

    [DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    static IntPtr jobHandle = IntPtr.Zero;
    static bool initialized = false;
    static readonly object syncRoot = new object();

    /// <summary>
    /// Khởi tạo Job Object kill-on-close. An toàn khi gọi nhiều lần (idempotent) — đảm bảo chỉ tạo 1 Job.
    /// </summary>
    public static void InitializeKillOnCloseJob()
    {
        lock (syncRoot)
        {
            // initialized is set before any work, so a skipped or failed attempt is never retried.
            if (initialized) return;
            initialized = true;

            // With a debugger attached no job is created, and AddProcess then returns false.
            if (Debugger.IsAttached) return;

            try
            {
                jobHandle = CreateJobObject(IntPtr.Zero, null);
                if (jobHandle == IntPtr.Zero) return;

                var limitInfo = new ExtendedLimitInformation();
                limitInfo.BasicInfo.LimitFlags = 0x00002000; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE

                // The marshalled struct size is passed as the buffer length; if the call fails,
                // the job is discarded below.
                int length = Marshal.SizeOf(typeof(ExtendedLimitInformation));
                if (!SetInformationJobObject(jobHandle, 9 /* JobObjectExtendedLimitInformation */, ref limitInfo, (uint)length))
                {
                    // Closing the handle and zeroing it makes later AddProcess calls return false.
                    CloseHandle(jobHandle);
                    jobHandle = IntPtr.Zero;
                }
            }
            catch (Exception)
            {
                jobHandle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Gán process vào Job (HANDLE kernel32 — không dùng COM). Trả về true nếu thành công.
    /// </summary>
    public static bool AddProcess(Process p)
    {
        // Returns false for a null process, when no job exists, for an exited process or on any
        // exception; otherwise returns the result of AssignProcessToJobObject.
        if (p == null) return false;
        if (jobHandle == IntPtr.Zero) return false;
        try
        {
            if (p.HasExited) return false;
            return AssignProcessToJobObject(jobHandle, p.Handle);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Property bag for one server whose cipher starts from a resolved default; ToServerEntry copies
/// its fields into a ServerEntry2.
/// </summary>
public sealed class ServerProfile2
{
    private string serverId;
    private string serverName;

    private string notEncryptSs;

    private string serverIp;

    private string serverCountry;

    private int serverPort;

    private string localPort;

    private string serverPassword;

    private string gatewayIp;

    private string serverCipher = StringDecoder2.ResolveString(1901980794);
    public ServerProfile2()
    {
    }

    public string ServerId
    {
        get
        {
            return serverId;
        }
        set
        {
            serverId = value;
        }
    }

    public string svname
    {
        get
        {
            return serverName;
        }
        set
        {
            serverName = value;
        }
    }

    public string notencryptss
    {
        get
        {
            return notEncryptSs;
        }
        set
        {
            notEncryptSs = value;
        }
    }

    public string ServerIp
    {
        get
        {
            return serverIp;
        }
        set
        {
            serverIp = value;
        }
    }

    public string country
    {
        get
        {
            return serverCountry;
        }
        set
        {
            serverCountry = value;
        }
    }

    public int svport
    {
        get
        {
            return serverPort;
        }
        set
        {
            serverPort = value;
        }
    }

    public string localport
    {
        get
        {
            return localPort;
        }
        set
        {
            localPort = value;
        }
    }

    public string password
    {
        get
        {
            return serverPassword;
        }
        set
        {
            serverPassword = value;
        }
    }

    public string cipher
    {
        get
        {
            return serverCipher;
        }
        set
        {
            serverCipher = value;
        }
    }

    public string svgatewayip
    {
        get
        {
            return gatewayIp;
        }
        set
        {
            gatewayIp = value;
        }
    }

    public ServerEntry2 ToServerEntry()
    {
        // A null or empty localport becomes 0, and any other value goes through int.Parse, which
        // throws if it is not a whole number. mPack, protocol and duration are fixed at 0, and
        // game_only at false.
        return new ServerEntry2
        {
            mName = svname,
            svNotEncryptSS = notencryptss,
            mAddress = ServerIp,
            mCountry = country,
            mPack = 0,
            mNote = StringDecoder2.ResolveString(1901958359),
            gateway_ip = svgatewayip,
            port = svport,
            localport = (string.IsNullOrEmpty(localport) ? 0 : int.Parse(localport)),
            protocol = 0,
            duration = 0,
            password = password,
            method = cipher,
            game_only = false
        };
    }
}

/// <summary>
/// Lists one connection's peers with percent and state columns, plus an overall progress bar and a
/// status line. It refreshes on a 500 ms timer and on hub status events for this connection, which
/// are queued to the UI thread. The timer stops once a refresh sees Completed, Failed or Cancelled,
/// and closing the form unregisters the hub handler.
/// </summary>
public sealed class ProgressForm : Form
{
    private readonly FileTransferHub hub;
    private readonly ConnectionInfo connection;

    private ListView fileList;

    private ProgressBar progressBar;

    private Label statusLabel;

    private Label titleLabel;

    private System.Windows.Forms.Timer refreshTimer;

    public ProgressForm(FileTransferHub transferHub, ConnectionInfo info)
    {
        hub = transferHub;
        connection = info;
        InitializeLayout();
        hub.AddStatusHandler(OnStatusChanged);
        FormClosed += ProgressForm_FormClosed;
        RefreshView();
    }

    private void InitializeLayout()
    {
        this.Text = StringDecoder2.ResolveString(1902092453) + connection.Hostname;
        this.Font = new Font(StringDecoder2.ResolveString(1901974888), 10f);
        BackColor = Color.FromArgb(245, 245, 245);
        ClientSize = new Size(560, 360);
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = true;
        MaximizeBox = true;
        MinimumSize = new Size(420, 280);
        titleLabel = new Label
        {
            Text = StringDecoder2.ResolveString(1902101140) + connection.Peers.Count + StringDecoder2.ResolveString(1902101169) + connection.Hostname,
            Location = new Point(12, 12),
            Size = new Size(536, 22),
            ForeColor = Color.SeaGreen,
            Font = new Font(StringDecoder2.ResolveString(1901974888), 10f, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        fileList = new ListView
        {
            Location = new Point(12, 42),
            Size = new Size(536, 250),
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        fileList.Columns.Add(StringDecoder2.ResolveString(1902092486), 300);
        fileList.Columns.Add(StringDecoder2.ResolveString(1902092497), 90);
        fileList.Columns.Add(StringDecoder2.ResolveString(1901961897), 50);
        fileList.Columns.Add(StringDecoder2.ResolveString(1902109585), 90);
        // One row per peer in Peers order, which RefreshView relies on by pairing row i with
        // Peers[i]. The last column starts with the same text GetStateText gives Pending and
        // Connecting.
        foreach (var file in connection.Peers)
        {
            fileList.Items.Add(new ListViewItem(new[]
            {
                file.Name,
                FormatSize(file.Size),
                StringDecoder2.ResolveString(1902112233),
                StringDecoder2.ResolveString(1902106512)
            }));
        }
        // A maximum of 1000 gives tenth-of-a-percent steps; UpdateProgress scales to this range.
        progressBar = new ProgressBar
        {
            Location = new Point(12, 302),
            Size = new Size(536, 18),
            Maximum = 1000,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        statusLabel = new Label
        {
            Location = new Point(12, 326),
            Size = new Size(536, 22),
            ForeColor = Color.DimGray,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Text = StringDecoder2.ResolveString(1902101202)
        };
        Controls.Add(titleLabel);
        Controls.Add(fileList);
        Controls.Add(progressBar);
        Controls.Add(statusLabel);
        refreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        refreshTimer.Tick += OnTimerTick;
        refreshTimer.Start();
    }

    private void OnStatusChanged(ConnectionInfo info)
    {
        // Events for other connection ids are ignored.
        if (info.Id != connection.Id)
        {
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        try
        {
            // The refresh is queued onto the form's UI thread. Any exception from BeginInvoke,
            // such as one raised when no window handle exists, is swallowed, and the timer still
            // refreshes.
            BeginInvoke(new Action(RefreshView));
        }
        catch
        {
        }
    }

    private void RefreshView()
    {
        // Stops at the shorter of Peers and the rows, so peers added after construction get no
        // row. The percent is truncated to a whole number before the resolved suffix is added.
        for (var i = 0; i < connection.Peers.Count && i < fileList.Items.Count; i++)
        {
            var entry = connection.Peers[i];
            fileList.Items[i].SubItems[2].Text = ((int)entry.GetPercent()) + StringDecoder2.ResolveString(1901961897);
            fileList.Items[i].SubItems[3].Text = GetStateText(entry.State);
        }
        UpdateProgress();
        // Terminal states rewrite the title and stop the timer; any other state keeps the title
        // and leaves the timer running.
        if (connection.State == ConnectionState3.Completed)
        {
            titleLabel.Text = StringDecoder2.ResolveString(1902101239) + connection.Note;
            refreshTimer.Stop();
            return;
        }
        if (connection.State == ConnectionState3.Failed)
        {
            titleLabel.ForeColor = Color.Firebrick;
            // A null Username falls back to a resolved default text.
            titleLabel.Text = StringDecoder2.ResolveString(1901866935) + (connection.Username ?? StringDecoder2.ResolveString(1902101036));
            refreshTimer.Stop();
            return;
        }

        if (connection.State != ConnectionState3.Cancelled)
        {
            return;
        }
        titleLabel.ForeColor = Color.Firebrick;
        titleLabel.Text = StringDecoder2.ResolveString(1902101053);
        refreshTimer.Stop();
    }

    private void UpdateProgress()
    {
        if (IsDisposed)
        {
            return;
        }
        var received = connection.BytesReceived;
        var sent = connection.BytesSent;
        // received divided by sent, scaled to 0..1000 and capped: 250 received of 1000 sent gives
        // 250, a quarter of the bar. When sent is 0 the bar shows 0, which avoids division by
        // zero.
        progressBar.Value = ((sent > 0) ? ((int)Math.Min(1000L, (received * 1000) / sent)) : 0);
        // A positive Latency is truncated to a whole number and formatted with FormatSize plus a
        // suffix; otherwise a resolved fallback text is shown.
        var str = (connection.Latency > 0.0) ? (FormatSize((long)connection.Latency) + StringDecoder2.ResolveString(1902106284)) : StringDecoder2.ResolveString(1901878489);
        var timeSpan = connection.Duration();
        if (timeSpan < TimeSpan.Zero)
        {
            timeSpan = TimeSpan.Zero;
        }
        statusLabel.Text = FormatSize(received) + StringDecoder2.ResolveString(1902112104) + FormatSize(sent) + StringDecoder2.ResolveString(1902107727) + str + StringDecoder2.ResolveString(1902107727) + timeSpan.ToString(StringDecoder2.ResolveString(1902092542)) + StringDecoder2.ResolveString(1902107727) + GetStateText(connection.State);
    }

    /// <summary>
    /// Pending and Connecting share one text; any state not listed gives an empty string.
    /// </summary>
    private static string GetStateText(ConnectionState3 state)
    {
        switch (state)
        {
            case ConnectionState3.Pending:
                return StringDecoder2.ResolveString(1902106512);
            case ConnectionState3.Connecting:
                return StringDecoder2.ResolveString(1902106512);
            case ConnectionState3.Transferring:
                return StringDecoder2.ResolveString(1902106531);
            case ConnectionState3.Completed:
                return StringDecoder2.ResolveString(1902106570);
            case ConnectionState3.Paused:
                return StringDecoder2.ResolveString(1902106567);
            case ConnectionState3.Failed:
                return StringDecoder2.ResolveString(1901981746);
            case ConnectionState3.Cancelled:
                return StringDecoder2.ResolveString(1902106499);
        }
        return string.Empty;
    }

    /// <summary>
    /// Below 1024 the raw count is printed with a suffix. Otherwise the value is divided by 1024
    /// until it is under 1024 or the last of the four units is reached. Examples: 1536 gives 1.5
    /// with the first unit, and 5242880 gives 5 with the second.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024L)
        {
            return bytes + StringDecoder2.ResolveString(1901908615);
        }
        var num = (double)bytes;
        var array = new[]
        {
            StringDecoder2.ResolveString(1901969827),
            StringDecoder2.ResolveString(1901969812),
            StringDecoder2.ResolveString(1901969821),
            StringDecoder2.ResolveString(1901969798)
        };
        var num2 = -1;
        do
        {
            num /= 1024.0;
            num2++;
        }
        while (num >= 1024.0 && num2 < array.Length - 1);
        return num.ToString(StringDecoder2.ResolveString(1901966772)) + StringDecoder2.ResolveString(1901969626) + array[num2];
    }

    private void ProgressForm_FormClosed(object sender, FormClosedEventArgs args)
    {
        // Unregistering stops hub events from queuing refreshes onto a closed form.
        hub.RemoveStatusHandler(OnStatusChanged);
        refreshTimer.Stop();
    }

    private void OnTimerTick(object sender, EventArgs args)
    {
        RefreshView();
    }
}

/*
 * Wraps one VPN configuration as a tray menu entry. A factory sets the fields and calls
 * Initialize, which builds a UserSpaceConnection with connect, disconnect and log items, or a lone
 * error item when construction throws. Log lines from the connection are scanned to raise alerts
 * that disconnect, to remember a gateway and to run an external command per address of the
 * selected profile. Byte counts are cached and forwarded to the main form. WriteConfigFile
 * assembles configuration text from the settings and active server and writes it to configPath,
 * and Dispose releases the menu items, timer, reporter and connection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using OpenVPNUtils;
using OpenVPNUtils.States;

public sealed class VpnConnection : IDisposable
{
    // body of the generated configuration, shared by every language
    private static readonly int[] ConfigBodyIds =
    {
        1902101917, 1902101929, 1902101966, 1902101766, 1902101854, 1902103190, 1902103278, 1902103078,
        1902103166, 1902103478, 1902103310, 1902103366, 1902102686, 1902102742, 1902102574, 1902102630,
        1902102974, 1902103030, 1902102862, 1902104198, 1902104286, 1902104074, 1902104105, 1902104100,
        1902101929, 1902104118, 1902104462, 1902104518, 1902104350, 1902104406, 1902103726, 1902103782,
        1902103614, 1902103670, 1902104014, 1902103814, 1902103902, 1902097046, 1902097134, 1902096934,
        1902097022, 1902097334, 1902097166, 1902097222, 1902104074, 1902097278, 1902096527, 1902096538,
        1902096575, 1902096631, 1902096463, 1902096775, 1902096863, 1902096663, 1902096751, 1902098087,
        1902098175, 1902097975, 1902098319, 1902098375, 1902098207, 1902098263, 1902097583, 1902097639,
        1902097471, 1902097527, 1902097871, 1902097671, 1902097759, 1902099095, 1902099183, 1902098983,
        1902099071, 1902099383, 1902099415, 1902099446, 1902099200, 1902099221, 1902099264, 1902099320,
        1902098576, 1902098632, 1902098656, 1902098456, 1902098480, 1902098536, 1902098816, 1902098872,
        1902098896, 1902098696, 1902098720, 1902098776, 1902098800, 1902100136, 1902100160, 1902100221
    };

    /// <summary>
    /// Parent menu entry; Initialize fills its drop-down with either the error item or the connect,
    /// disconnect and log items.
    /// </summary>
    private ToolStripMenuItem _menuItem;
    private ToolStripMenuItem _showLogItem;
    private ToolStripMenuItem _connectItem;
    private ToolStripMenuItem _disconnectItem;
    private ToolStripMenuItem _errorItem;
    /// <summary>
    /// Receives every log line through OnLog. It is created hidden in the constructor and replaced
    /// by ShowLog or Connect once disposed.
    /// </summary>
    private IStatusReporter _logWindow;
    private MainForm _mainForm;
    private Connection _connection;
    /// <summary>
    /// Message of the ApplicationException thrown while building the connection. When set,
    /// _connection stays null and the menu offers only the error item.
    /// </summary>
    private string _initError;
    public string configPath;
    private string _basePath;
    private int _debugLevel;
    private System.Timers.Timer _timer;
    private bool _isFileConnection;
    /// <summary>
    /// True while an alert dialog is open, so alerts from further log lines skip the dialog and
    /// only disconnect.
    /// </summary>
    private bool _alertShown;
    /// <summary>
    /// Last totals reported through OnByteCount; both stay 0 until the first report.
    /// </summary>
    private long _bytesSent;
    private long _bytesReceived;
    private bool _disposed;
    private bool _connectionOption;
    /// <summary>
    /// Last word of the latest log line that matched the gateway markers. It is empty until then,
    /// and route commands wait for it to be non-empty.
    /// </summary>
    private string _routeGateway = string.Empty;

    /// <summary>
    /// Reachable only through the two factories, which set the remaining fields before Initialize
    /// runs.
    /// </summary>
    private VpnConnection()
    {
        _menuItem = new ToolStripMenuItem();
        _logWindow = new HiddenMessageForm();
        // Ticks every 1000 ms into UptimeReporter.OnUptimeTick, but only after StartTimer is
        // called.
        _timer = new System.Timers.Timer(1000d);
        _timer.Elapsed += UptimeReporter.OnUptimeTick;
    }

    /// <summary>
    /// Marks the entry as file-based, which makes Initialize append a suffix to the display name;
    /// _basePath stays null.
    /// </summary>
    public static VpnConnection CreateFromFile(string configPath, int debugLevel, bool option, MainForm mainForm)
    {
        var connection = new VpnConnection
        {
            configPath = configPath,
            _mainForm = mainForm,
            _debugLevel = debugLevel,
            _isFileConnection = true,
            _connectionOption = option,
            _alertShown = false
        };
        connection.Initialize();
        return connection;
    }

    /// <summary>
    /// Same as CreateFromFile, but passes basePath on to the connection and leaves the display name
    /// without the suffix.
    /// </summary>
    public static VpnConnection CreateInFolder(string basePath, string configPath, int debugLevel, bool option, MainForm mainForm)
    {
        var connection = new VpnConnection
        {
            configPath = configPath,
            _basePath = basePath,
            _mainForm = mainForm,
            _debugLevel = debugLevel,
            _isFileConnection = false,
            _connectionOption = option,
            _alertShown = false
        };
        connection.Initialize();
        return connection;
    }

    /// <summary>
    /// Takes the file name without its extension. When the file sits in a subfolder below
    /// UtilsHelper.FixedConfigDir, the relative folder path is appended between two resolved
    /// strings. A file directly in that directory gives just its base name, while one in a folder
    /// named work under it gets work added.
    /// </summary>
    public static string GetConnectionName(string path)
    {
        string directory = Path.GetDirectoryName(path);
        var file = new FileInfo(path);
        string fixedDir = string.Empty;
        if (directory.StartsWith(UtilsHelper.FixedConfigDir))
            fixedDir = UtilsHelper.FixedConfigDir;

        // With no extension, Extension is empty and the whole file name is kept.
        string baseName = file.Name.Substring(0, file.Name.Length - file.Extension.Length);
        // The length check leaves out files directly in the fixed directory; the +1 skips the
        // separator that follows it.
        if (!string.IsNullOrEmpty(fixedDir) && directory.Length > fixedDir.Length)
            return baseName + StringDecoder2.ResolveString(1901961846) + directory.Substring(fixedDir.Length + 1) + StringDecoder2.ResolveString(1901982739);

        return baseName;
    }

    public Connection GetConnection()
    {
        return _connection;
    }

    public string Name { get; private set; }

    public ToolStripMenuItem GetMenuItem()
    {
        return _menuItem;
    }

    public bool IsFileConnection()
    {
        return _isFileConnection;
    }

    private void Initialize()
    {
        // Menu items must be built on the UI thread, so a call from another thread re-invokes
        // itself through the main form and returns. A form that is already disposed ends the call
        // silently.
        if (_mainForm.InvokeRequired)
        {
            try
            {
                _mainForm.Invoke(new UtilsHelper.Action(Initialize));
            }
            catch (ObjectDisposedException)
            {
            }
            return;
        }

        // Clears any previous connection and menu items before building them again.
        _connection = null;
        _menuItem.DropDownItems.Clear();
        _logWindow.Hide();
        try
        {
            // An ApplicationException is kept in _initError. Any other exception propagates out of
            // the factory.
            _connection = new UserSpaceConnection(_basePath, configPath, OnLog, OnByteCount, _debugLevel, _connectionOption);
        }
        catch (ApplicationException ex)
        {
            _initError = ex.Message;
        }

        Name = GetConnectionName(configPath);
        if (_isFileConnection)
            Name = Name + StringDecoder2.ResolveString(1901961846) + GetText(1902102510) + StringDecoder2.ResolveString(1901982739);

        _menuItem.Text = Name;
        // On failure the items that dereference _connection are never created, and no connection
        // events are hooked.
        if (_initError != null)
        {
            _errorItem = new ToolStripMenuItem(GetText(1902102513));
            _errorItem.Click += OnErrorItemClick;
            _menuItem.DropDownItems.Add(_errorItem);
            return;
        }

        // Card and credential prompts from the connection are answered by the handlers below.
        _connection.Logs.DebugLevel = _debugLevel;
        _connection.NeedCardId += OnNeedCardId;
        _connection.NeedPassword += OnNeedPassword;
        _connection.NeedLoginAndPassword += OnNeedLoginAndPassword;
        _logWindow.Reset();

        _connectItem = new ToolStripMenuItem(GetText(1902102300));
        _connectItem.Image = (Image)AppResources.ConnectImage();
        _connectItem.Click += OnConnectItemClick;
        _menuItem.DropDownItems.Add(_connectItem);

        _disconnectItem = new ToolStripMenuItem(GetText(1902102305));
        _disconnectItem.Image = (Image)AppResources.DisconnectImage();
        _disconnectItem.Click += (sender, args) =>
        {
            // Disconnects only in Initializing or Running; in any other state the click does
            // nothing.
            VPNConnectionState state = _connection.State.CreateSnapshot().ConnectionState;
            if (state == VPNConnectionState.Initializing || state == VPNConnectionState.Running)
                Disconnect();
        };
        // Starts hidden, with only the connect item visible.
        _disconnectItem.Visible = false;
        _menuItem.DropDownItems.Add(_disconnectItem);

        _showLogItem = new ToolStripMenuItem(GetText(1902102347));
        _showLogItem.Image = (Image)AppResources.LogImage();
        _showLogItem.Click += OnShowLogItemClick;
        _menuItem.DropDownItems.Add(_showLogItem);

        _menuItem.Image = (Image)AppResources.ConnectionImage();
    }

    private void OnLog(object sender, LogEventArgs e)
    {
        // Every line goes to the reporter first; only lines of type Log with a non-null message
        // are scanned further.
        if (_logWindow != null)
            _logWindow.AppendLog(e.MessageType, e.Message);

        if (e.MessageType != LogType.Log || e.Message == null)
            return;

        // The first matching marker starts a thread that shows its alert and disconnects, so the
        // log callback is not held by the modal dialog. The same line can still set the gateway
        // and trigger the commands below.
        if (e.Message.Contains(StringDecoder2.ResolveString(1901873827)))
            new Thread(() => AlertAndDisconnect(1902099985)).Start();
        else if (e.Message.Contains(StringDecoder2.ResolveString(1902102363)))
            new Thread(() => AlertAndDisconnect(1902100031)).Start();
        else if (e.Message.Contains(StringDecoder2.ResolveString(1902102370)))
            new Thread(() => AlertAndDisconnect(1902100062)).Start();
        else if (e.Message.Contains(StringDecoder2.ResolveString(1902101644)))
            new Thread(() => AlertAndDisconnect(1902100065)).Start();
        else if (e.Message.Contains(StringDecoder2.ResolveString(1902101672)))
            new Thread(() => AlertAndDisconnect(1902100360)).Start();

        // remember the gateway announced in the log
        if (e.Message.Contains(StringDecoder2.ResolveString(1901880853))
            && e.Message.Contains(StringDecoder2.ResolveString(1902101688))
            && e.Message.Contains(StringDecoder2.ResolveString(1901985472))
            && e.Message.Contains(StringDecoder2.ResolveString(1902101686)))
        {
            // The gateway is the last space-separated word, trimmed; a line whose last word is X
            // stores X.
            string[] parts = e.Message.Split(' ');
            if (parts.Length != 0)
                _routeGateway = parts[parts.Length - 1].Trim();
        }

        // add routes for the selected addresses
        if (e.Message.Contains(StringDecoder2.ResolveString(1902101702))
            && e.Message.Contains(StringDecoder2.ResolveString(1901970161))
            && e.Message.Contains(StringDecoder2.ResolveString(1902101717)))
        {
            // Runs only when a profile is selected, tips are off, the profile lists addresses and
            // a gateway has been seen. The two fixed commands run before the gateway is parsed, so
            // they run even when it is not a valid address.
            ServerProfile profile = AppSettings.GetInstance().GetSelectedApp();
            if (profile != null && !AppSettings.GetInstance().GetShowTips() && profile.ips != null && profile.ips.Count > 0
                && _routeGateway != null && _routeGateway.Length > 0)
            {
                RunRouteCommand(StringDecoder2.ResolveString(1902101735));
                RunRouteCommand(StringDecoder2.ResolveString(1902101531));

                IPAddress parsed;
                // An unparsable gateway ends OnLog entirely, adding no per-address commands.
                if (!IPAddress.TryParse(_routeGateway, out parsed))
                    return;

                foreach (string ip in profile.ips)
                {
                    string address = ip.Trim();
                    // Entries that are not IP addresses are skipped; each valid one gets one
                    // command built from the address and the gateway.
                    if (!IPAddress.TryParse(address, out parsed))
                        continue;

                    RunRouteCommand(StringDecoder2.ResolveString(1901920367) + address + StringDecoder2.ResolveString(1901969626) + _routeGateway);
                }
            }
        }
    }

    private void AlertAndDisconnect(int textId)
    {
        // Runs on its own thread, so the program culture is applied before the alert text is read.
        ProgramHelpers.ApplyCulture();
        // While one alert is open, later calls skip the dialog. Every call disconnects, and the
        // one showing the dialog does so only after it closes.
        if (!_alertShown)
        {
            _alertShown = true;
            MessageDialog2.Show((IWin32Window)null, GetText(textId), MessageBoxIcon.Hand);
            _alertShown = false;
        }
        Disconnect();
    }

    /// <summary>
    /// Reads the output while the process runs, then waits for it to exit. Every failure, including
    /// a non-zero exit code, is swallowed, so the caller never learns that a route failed.
    /// </summary>
    private void RunRouteCommand(string arguments)
    {
        try
        {
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = StringDecoder2.ResolveString(1901920415),
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                Arguments = arguments,
                CreateNoWindow = true
            });
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe can fill and block the child process.
            System.Threading.Tasks.Task<string> errorTask = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            string error = errorTask.Result;
            // A non-zero exit code becomes an exception carrying the code, error text and output,
            // which the catch below discards.
            if (process.ExitCode != 0)
            {
                string separator = StringDecoder2.ResolveString(1901969626);
                throw new Exception(StringDecoder2.ResolveString(1902101565) + process.ExitCode + separator
                    + (!string.IsNullOrEmpty(error) ? separator + error : string.Empty) + separator
                    + (!string.IsNullOrEmpty(output) ? separator + output : string.Empty));
            }
        }
        catch (Exception)
        {
        }
    }

    public long GetBytesSent()
    {
        return _bytesSent;
    }

    public long GetBytesReceived()
    {
        return _bytesReceived;
    }

    private void OnByteCount(object sender, ByteCountEventArgs e)
    {
        // Once Dispose has cleared _mainForm, reports are dropped, including the cached totals.
        if (_mainForm == null)
            return;

        long sent = e.m_sent;
        long received = e.m_recv;
        _bytesSent = sent;
        _bytesReceived = received;
        // Totals are cached for GetBytesSent and GetBytesReceived, and formatted sizes go to the
        // main form.
        _mainForm.ShowTraffic(ProgramHelpers.FormatByteSize(sent), ProgramHelpers.FormatByteSize(received));
    }

    public void ShowLog()
    {
        // A new window is created and registered only when the old one has been disposed. The
        // reporter stays out of sight, so its lines are shown in the log viewer over LogBuffer.
        if (_logWindow.IsDisposed)
        {
            _logWindow = new HiddenMessageForm();
            VpnConnector.SetStatusReporter(_logWindow);
        }
        // The viewer is owned by the main form, so it closes and minimizes with it.
        new LogViewerForm(_mainForm).Show(_mainForm);
    }

    public void SetLogWindow(IStatusReporter logWindow)
    {
        _logWindow = logWindow;
    }

    public void ShowError()
    {
        // Shows a fixed text followed by _initError, which is only set when building the
        // connection failed.
        MessageDialog2.Show(_mainForm, GetText(1902101573) + Environment.NewLine + _initError, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// Returns the first non-null gateway address of any up, non-loopback interface in enumeration
    /// order, or null when there is none.
    /// </summary>
    public static IPAddress GetDefaultGateway()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties()?.GatewayAddresses)
            .Select(x => x?.Address)
            .FirstOrDefault(x => x != null);
    }

    public void Connect()
    {
        try
        {
            // Clears recent events and recreates a disposed reporter before connecting. Unlike
            // ShowLog, the new reporter is not passed to VpnConnector.
            AppSettings.GetInstance().ClearRecentEvents();
            if (_logWindow.IsDisposed)
                _logWindow = new HiddenMessageForm();

            _connection.Connect();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is reported to the user; other exceptions propagate.
            MessageDialog2.Show(_mainForm, GetText(1902101601) + Environment.NewLine + ex.Message, MessageBoxIcon.Hand);
        }
    }

    public void Disconnect()
    {
        try
        {
            // Returns quietly when no connection was built, for example after an init error or
            // Dispose.
            if (GetConnection() == null)
                return;

            Disconnect(false);
        }
        catch (InvalidOperationException ex)
        {
            MessageDialog2.Show(_mainForm, GetText(1902101601) + Environment.NewLine + ex.Message, MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Any exception is discarded, so callers can request counts without guarding against a missing
    /// or stopped connection.
    /// </summary>
    public void SendByteCount()
    {
        try
        {
            if (_connection != null)
                _connection.SendByteCount();
        }
        catch (Exception)
        {
        }
    }

    public void Disconnect(bool force)
    {
        // Does nothing without a connection; an InvalidOperationException from the connection is
        // ignored here.
        if (_connection == null)
            return;

        try
        {
            _connection.Disconnect();
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void StartTimer()
    {
        // After Dispose _timer is null, so this does nothing.
        if (_timer != null)
            _timer.Start();
    }

    private void OnNeedPassword(object sender, NeedPasswordEventArgs e)
    {
        // With no account from VpnGuard, the password is left unset.
        VpnAccount account = VpnGuard.GetConfig();
        if (account != null)
            e.Password = account.password;
    }

    private void OnNeedLoginAndPassword(object sender, NeedLoginAndPasswordEventArgs e)
    {
        VpnAccount account = VpnGuard.GetConfig();
        if (account != null)
        {
            e.UserName = account.username;
            e.Password = account.password;
        }
    }

    public bool WriteConfigFile()
    {
        // Returns false without writing when there is no active server, no account from VpnGuard
        // or no configPath. Otherwise it concatenates fragments, the server address and language,
        // a proxy line, an optional proxy-user line and ConfigBodyIds, then replaces the file.
        AppSettings settings = AppSettings.GetInstance();
        ServerEntry2 server = settings.GetActiveServer();
        if (server == null)
            return false;

        if (VpnGuard.GetConfig() == null)
            return false;

        if (string.IsNullOrEmpty(configPath))
            return false;

        string config = string.Empty;
        config = AppendResolved(config, 1901869333, 1901869351, 1901869360);
        config = config + StringDecoder2.ResolveString(1901869383) + server.mAddress + StringDecoder2.ResolveString(1901969626)
                 + settings.GetLanguage() + StringDecoder2.ResolveString(1901978033);
        config += StringDecoder2.ResolveString(1901869393);

        // Outside this case, the proxy host text is parsed as a port. For example, "8080" adds the
        // port line with 8080, "0", "65535" or null add nothing, and non-numeric text throws and
        // falls back to the fixed line.
        if (settings.GetStartWithSystem() && !string.IsNullOrEmpty(settings.GetProxyHost()))
        {
            config += StringDecoder2.ResolveString(1901869436);
        }
        else
        {
            try
            {
                int port = Convert.ToInt32(settings.GetProxyHost());
                if (port > 0 && port < 65535)
                    config = config + StringDecoder2.ResolveString(1901870734) + port + StringDecoder2.ResolveString(1901978033);
            }
            catch (Exception)
            {
                config += StringDecoder2.ResolveString(1901869436);
            }
        }

        config = AppendResolved(config, 1901870745, 1901870766, 1901870771, 1901870813, 1901870823, 1901870603,
            1901870616, 1901870668, 1901870711, 1901871014, 1901871061, 1901870852);

        string proxyUser = settings.GetProxyUser();
        // Added only when the proxy user text is a valid IPv4 address.
        if (!string.IsNullOrEmpty(proxyUser) && ProgramHelpers.IsValidIpv4Address(proxyUser))
            config = config + StringDecoder2.ResolveString(1901870923) + proxyUser + StringDecoder2.ResolveString(1901978033);

        config = AppendResolved(config, 1901870940, 1901870221);

        if (settings.GetLanguage().Equals(StringDecoder2.ResolveString(1901974726)))
            config = AppendResolved(config, ConfigBodyIds);
        else
            config = AppendResolved(config, ConfigBodyIds);

        try
        {
            // A failed delete is ignored and the write is still attempted, which can then throw to
            // the caller.
            if (File.Exists(configPath))
                File.Delete(configPath);
        }
        catch (Exception)
        {
        }

        ProgramHelpers.WriteHiddenFile(configPath, config);
        return true;
    }

    /// <summary>
    /// Appends each id's resolved string in array order; with no ids the text comes back unchanged.
    /// </summary>
    private static string AppendResolved(string text, params int[] ids)
    {
        foreach (int id in ids)
            text += StringDecoder2.ResolveString(id);

        return text;
    }

    private static string GetText(int id)
    {
        // Resolves the id and decodes the result through TextResources.Encoding2 to get display
        // text.
        return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(id));
    }

    private void OnNeedCardId(object sender, NeedCardIdEventArgs e)
    {
        // With no cards, the user chooses: Retry sets SelectedId to -2 and Cancel sets it to -1.
        if (e.CardDetails.Count == 0)
        {
            if (MessageDialog2.Show(_mainForm, GetText(1902099969), MessageBoxButtons.RetryCancel,
                    MessageBoxDefaultButton.Button1, MessageBoxIcon.Exclamation) == DialogResult.Retry)
            {
                e.SelectedId = -2;
                return;
            }

            e.SelectedId = -1;
            return;
        }

        // With exactly one card its number is chosen; with several, the event is left unchanged.
        if (e.CardDetails.Count == 1)
            e.SelectedId = e.CardDetails[0].Number;
    }

    private void OnErrorItemClick(object sender, EventArgs e)
    {
        ShowError();
    }

    private void OnConnectItemClick(object sender, EventArgs e)
    {
        StateSnapshot snapshot = _connection.State.CreateSnapshot();
        // Connects only from Stopped or Error, the same states IsActive treats as inactive.
        if (snapshot.ConnectionState == VPNConnectionState.Stopped || snapshot.ConnectionState == VPNConnectionState.Error)
            Connect();
    }

    private void OnShowLogItemClick(object sender, EventArgs e)
    {
        ShowLog();
    }

    public bool IsActive()
    {
        // A missing connection, Stopped and Error count as inactive; every other state,
        // Initializing included, counts as active.
        if (_connection == null)
            return false;

        StateSnapshot snapshot = _connection.State.CreateSnapshot();
        return snapshot.ConnectionState != VPNConnectionState.Stopped && snapshot.ConnectionState != VPNConnectionState.Error;
    }

    ~VpnConnection()
    {
        // From the finalizer only references are cleared, since the managed members may already
        // have been finalized.
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // Repeat calls do nothing. Both paths null every reference, so later calls such as
        // Disconnect, StartTimer and OnByteCount return early.
        if (_disposed)
            return;

        if (disposing)
        {
            // Managed members are disposed only on the explicit Dispose path.
            _timer?.Dispose();
            _menuItem?.Dispose();
            _connectItem?.Dispose();
            _disconnectItem?.Dispose();
            _errorItem?.Dispose();
            _showLogItem?.Dispose();
            _logWindow?.Dispose();
            _connection?.Dispose();
        }

        _connection = null;
        _logWindow = null;
        _mainForm = null;
        _showLogItem = null;
        _errorItem = null;
        _disconnectItem = null;
        _connectItem = null;
        _menuItem = null;
        _timer = null;
        _disposed = true;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenVPNUtils;

/// <summary>
/// Quản lý kết nối OpenVPN qua thư viện <see cref="UserSpaceConnection"/> (OpenVPNUtils userspace). Cung cấp trạng thái connecting/connected và byte count.
/// </summary>
internal sealed class VpnConnectionManager : IVpnStatusSource
{
    /// <summary>
    /// Đường dẫn file thực thi OpenVPN
    /// </summary>
    private readonly string filePath;

    /// <summary>
    /// Đường dẫn file cấu hình ovpn tạm
    /// </summary>
    private readonly string configPath;

    /// <summary>
    /// Quản lý kết nối mới NULL để biết còn kết nối đang hoạt động hay không
    /// </summary>
    private UserSpaceConnection activeConnection;

    /// <summary>
    /// Timer yêu cầu byte count định kỳ
    /// </summary>
    private System.Threading.Timer lastTickTimer;

    /// <summary>
    /// Số byte gửi đi ở lần cập nhật trước
    /// </summary>
    private long lastSentBytes;

    /// <summary>
    /// Số byte nhận về ở lần cập nhật trước
    /// </summary>
    private long lastReceivedBytes;

    /// <summary>
    /// Log của OpenVPN báo kết nối bị từ chối
    /// </summary>
    private bool emptyClientConfig;

    /// <summary>
    /// Server đang được kết nối
    /// </summary>
    private ServerEntry2 activeServer;

    /// <summary>
    /// Người dùng đã yêu cầu ngắt kết nối
    /// </summary>
    private volatile bool stopRequested;

    /// <summary>
    /// Vòng lặp thử cổng đang chạy
    /// </summary>
    private volatile bool connectLoopRunning;

    /// <summary>
    /// Biến trả lại trạng thái kết nối OpenVPN = true | false
    /// </summary>
    private volatile bool connected;

    /// <summary>
    /// OpenVPN đã báo dừng hoặc lỗi
    /// </summary>
    private volatile bool disconnected;

    /// <summary>
    /// Trạng thái hiện tại của kết nối
    /// </summary>
    private ConnectionState2 currentState;

    private Action<ConnectionState2> stateChanged;
    private Action<long, long> bytesInChanged;
    private Action<long, long> bytesOutChanged;
    private Action<string> logReceived;

    /// <summary>
    /// Khởi tạo đường dẫn file thực thi và file cấu hình
    /// </summary>
    public VpnConnectionManager()
    {
        this.filePath = ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901976179);
        this.configPath = Path.Combine(Path.GetTempPath(), StringDecoder2.ResolveString(1901869520));
        this.SetState(ConnectionState2.Disconnected);
    }

    /// <summary>
    /// Danh sách cổng OpenVPN thử lần lượt
    /// </summary>
    private static readonly string[] fallbackPorts =
    {
        StringDecoder2.ResolveString(1901979600), StringDecoder2.ResolveString(1901971445), StringDecoder2.ResolveString(1901971212), StringDecoder2.ResolveString(1901971226), StringDecoder2.ResolveString(1901971216), StringDecoder2.ResolveString(1901971245)
    };

    /// <summary>
    /// Reads the last stored value without locking; it may be set from the connect thread, from
    /// OpenVPN callbacks or from Disconnect.
    /// </summary>
    public ConnectionState2 GetState()
    {
        return this.currentState;
    }

    private void SetState(ConnectionState2 state)
    {
        this.currentState = state;
    }

    public void SubscribeState(Action<ConnectionState2> handler)
    {
        AddHandler(ref this.stateChanged, handler);
    }

    public void UnsubscribeState(Action<ConnectionState2> handler)
    {
        RemoveHandler(ref this.stateChanged, handler);
    }

    public void SubscribeBytesIn(Action<long, long> handler)
    {
        AddHandler(ref this.bytesInChanged, handler);
    }

    public void UnsubscribeBytesIn(Action<long, long> handler)
    {
        RemoveHandler(ref this.bytesInChanged, handler);
    }

    public void SubscribeBytesOut(Action<long, long> handler)
    {
        AddHandler(ref this.bytesOutChanged, handler);
    }

    public void UnsubscribeBytesOut(Action<long, long> handler)
    {
        RemoveHandler(ref this.bytesOutChanged, handler);
    }

    public void SubscribeLog(Action<string> handler)
    {
        AddHandler(ref this.logReceived, handler);
    }

    public void UnsubscribeLog(Action<string> handler)
    {
        RemoveHandler(ref this.logReceived, handler);
    }

    /// <summary>
    /// Lock-free combine, the same pattern the compiler uses for field-like events: if another
    /// thread changes the field between the read and the exchange, CompareExchange returns the
    /// newer value and the loop retries against it.
    /// </summary>
    private static void AddHandler<T>(ref T field, T handler) where T : class
    {
        T current = field;
        T previous;
        do
        {
            previous = current;
            T combined = (T)(object)Delegate.Combine((Delegate)(object)previous, (Delegate)(object)handler);
            current = Interlocked.CompareExchange(ref field, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Same retry loop as AddHandler; removing a handler that is not subscribed leaves the field
    /// unchanged.
    /// </summary>
    private static void RemoveHandler<T>(ref T field, T handler) where T : class
    {
        T current = field;
        T previous;
        do
        {
            previous = current;
            T removed = (T)(object)Delegate.Remove((Delegate)(object)previous, (Delegate)(object)handler);
            current = Interlocked.CompareExchange(ref field, removed, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Bắt đầu kết nối trên một luồng nền
    /// </summary>
    /// <param name="server">Server VPN</param>
    public Task ConnectAsync(ServerEntry2 server)
    {
        // stopRequested is cleared before the thread starts, so an earlier Disconnect does not
        // cancel this new attempt.
        this.activeServer = server;
        this.stopRequested = false;
        new Thread(() => this.RunConnectLoop(server)) { IsBackground = true, Name = StringDecoder2.ResolveString(1901869562) }.Start();
        // Completes at once; the outcome arrives only through the state handlers.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ngắt kết nối trên một luồng nền
    /// </summary>
    public Task DisconnectAsync()
    {
        return Task.Run(() => this.Disconnect());
    }

    /// <summary>
    /// Thử lần lượt các cổng cho tới khi kết nối thành công
    /// </summary>
    /// <param name="server">Server VPN</param>
    private void RunConnectLoop(ServerEntry2 server)
    {
        try
        {
            bool succeeded;
            VpnAccount account = AppSettings.GetInstance().GetAccount();
            if (server == null || account == null)
            {
                this.RaiseState(ConnectionState2.Error);
                return;
            }
            // While this flag is set, HandleState and OnLog do not report Disconnected or Error
            // for each failed port, so the loop reports a single Error at the end.
            this.connectLoopRunning = true;
            this.RaiseState(ConnectionState2.Connecting);
            WindowCatalog.PrecheckResult precheck;
            try
            {
                precheck = WindowCatalog.RunPrecheck();
            }
            catch
            {
                precheck = WindowCatalog.PrecheckResult.Error;
            }
            // Any precheck result other than Ok, including one that throws, ends the attempt with
            // Error unless the user already asked to stop.
            if (precheck != WindowCatalog.PrecheckResult.Ok)
            {
                this.connectLoopRunning = false;
                if (!this.stopRequested) this.RaiseState(ConnectionState2.Error);
                return;
            }
            // Starts from the port that was saved last time, then wraps around the fixed list.
            List<string> ports = GetPortOrder(AppSettings.GetInstance().GetLanguage());
            succeeded = false;
            foreach (string port in ports)
            {
                if (this.stopRequested) break;
                // The port is saved before the attempt because BuildOvpnConfig reads it back from
                // this setting, and the next run starts from it.
                AppSettings.GetInstance().SetLanguage(port);
                try
                {
                    server.port = Convert.ToInt32(port);
                }
                catch (Exception)
                {
                    // A list entry that does not parse as an integer is skipped without an
                    // attempt.
                    continue;
                }
                // Flags are reset for each port so that values from the previous attempt are not
                // counted.
                this.connected = false;
                this.disconnected = false;
                this.emptyClientConfig = false;
                // On a setup failure, wait for the old process to report Stopped or Error, up to
                // 1.5 s, before the next port.
                if (!this.AttemptDirectConnect(server, account))
                {
                    this.WaitForDisconnect();
                    continue;
                }
                Stopwatch sw = Stopwatch.StartNew();
                // Each port gets up to 12 s, polled every 200 ms, to reach Running.
                while (sw.ElapsedMilliseconds < 12000L)
                {
                    if (this.stopRequested) break;
                    if (this.connected) { succeeded = true; break; }
                    if (this.emptyClientConfig) break;
                    Thread.Sleep(200);
                }
                // A log match stops the whole loop rather than moving to the next port, and it
                // ends in Error below.
                if (this.stopRequested || succeeded || this.emptyClientConfig) break;
                try { if (this.activeConnection != null) this.activeConnection.Disconnect(); } catch { }
                this.WaitForDisconnect();
            }
            this.connectLoopRunning = false;
            if (this.stopRequested || succeeded) return;
            this.RaiseState(ConnectionState2.Error);
        }
        catch (Exception ex)
        {
            try { CrashLogger.LogException(ex, StringDecoder2.ResolveString(1901869325), false); } catch { }
            this.connectLoopRunning = false;
            if (!this.stopRequested) this.RaiseState(ConnectionState2.Error);
        }
    }

    /// <summary>
    /// Tạo file cấu hình và khởi động kết nối userspace
    /// </summary>
    /// <param name="server">Server VPN</param>
    /// <param name="account">Tài khoản VPN</param>
    /// <returns>Đã gửi yêu cầu kết nối hay chưa</returns>
    private bool AttemptDirectConnect(ServerEntry2 server, VpnAccount account)
    {
        try
        {
            // Stray OpenVPN processes are killed before the config file is rewritten.
            try { ProgramHelpers.KillVpnProcessesIfRunning(); } catch { }
            if (!this.BuildOvpnConfig(server)) return false;
            // The previous connection is detached and disposed only after the new config was
            // written; its StateChanged handler is removed so its late events cannot touch the
            // flags of this attempt.
            this.StopActiveConnection();
            this.activeConnection = new UserSpaceConnection(
                this.filePath,
                this.configPath,
                this.OnLog,
                this.OnByteCount,
                3,
                false);

            // Xử lý login vào VPN
            this.activeConnection.NeedLoginAndPassword += (s2, e2) =>
            {
                e2.UserName = account.username;
                string __pwd = account.password ?? string.Empty;
                // Drops the first two characters when the stored password starts with the marker
                // string.
                if (__pwd.StartsWith(StringDecoder2.ResolveString(1901876740), StringComparison.Ordinal)) __pwd = __pwd.Substring(2);
                e2.Password = __pwd;
            };
            this.activeConnection.State.StateChanged += this.OnStateChanged;
            try { RouteController.Initialize(); } catch { }
            // Checked just before Connect so that a Disconnect during setup never starts a new
            // process.
            if (this.stopRequested) return false;
            this.activeConnection.Connect();
            return true;
        }
        catch (Exception)
        {
            // Any exception counts as "not started", and the caller moves to the next port.
            return false;
        }
    }

    /// <summary>
    /// Chờ tối đa 1,5 giây cho tới khi kết nối cũ dừng hẳn
    /// </summary>
    private void WaitForDisconnect()
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 1500L)
        {
            if (this.stopRequested || this.disconnected) break;
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Sắp xếp danh sách cổng bắt đầu từ cổng đã lưu
    /// </summary>
    /// <param name="savedPort">Cổng đã lưu</param>
    private static List<string> GetPortOrder(string savedPort)
    {
        List<string> ports = new List<string>();
        // Rotation example with six ports and the saved port at index 2: the order is 2,3,4,5,0,1.
        // A null or unknown saved port gives the list order.
        int start = Array.IndexOf(fallbackPorts, savedPort);
        if (start >= 0)
        {
            for (int i = start; i < fallbackPorts.Length; i++) ports.Add(fallbackPorts[i]);
            for (int i = 0; i < start; i++) ports.Add(fallbackPorts[i]);
        }
        else
        {
            ports.AddRange(fallbackPorts);
        }
        return ports;
    }

    /// <summary>
    /// Build file config openvpn cho userspace
    /// </summary>
    /// <param name="server">Server vpn config</param>
    /// <returns>Trả về kết quả config</returns>
    private bool BuildOvpnConfig(ServerEntry2 server)
    {
        StringBuilder content;
        // Normally the port RunConnectLoop just saved; if that setting is empty, a positive
        // server.port is used, otherwise the same string as the fourth fallback entry.
        string port = AppSettings.GetInstance().GetLanguage();
        if (string.IsNullOrEmpty(port))
        {
            port = server.port > 0 ? server.port.ToString() : StringDecoder2.ResolveString(1901971226);
        }
        content = new StringBuilder(StringDecoder2.ResolveString(1901869333));
        content.Append(StringDecoder2.ResolveString(1901869351));
        content.Append(StringDecoder2.ResolveString(1901869360));
        content.Append(StringDecoder2.ResolveString(1901869383) + server.mAddress + StringDecoder2.ResolveString(1901969626) + port + StringDecoder2.ResolveString(1901978033));
        content.Append(StringDecoder2.ResolveString(1901869393));
        // If GetStartWithSystem is true and the proxy host setting is non-empty, the fixed line is
        // written; otherwise the setting is parsed as a port, and only values 1..65534 are
        // written, with anything else falling back to the same fixed line.
        if (AppSettings.GetInstance().GetStartWithSystem() && !string.IsNullOrEmpty(AppSettings.GetInstance().GetProxyHost()))
        {
            content.Append(StringDecoder2.ResolveString(1901869436));
        }
        else
        {
            try
            {
                int proxyPort = Convert.ToInt32(AppSettings.GetInstance().GetProxyHost());
                if (proxyPort > 0 && proxyPort < 65535)
                {
                    content.Append(StringDecoder2.ResolveString(1901870734) + proxyPort.ToString() + StringDecoder2.ResolveString(1901978033));
                }
                else
                {
                    content.Append(StringDecoder2.ResolveString(1901869436));
                }
            }
            catch
            {
                content.Append(StringDecoder2.ResolveString(1901869436));
            }
        }
        content.Append(StringDecoder2.ResolveString(1901870745));
        content.Append(StringDecoder2.ResolveString(1901870766));
        content.Append(StringDecoder2.ResolveString(1901870771));
        content.Append(StringDecoder2.ResolveString(1901870813));
        content.Append(StringDecoder2.ResolveString(1901870823));
        content.Append(StringDecoder2.ResolveString(1901870603));
        content.Append(StringDecoder2.ResolveString(1901870616));
        content.Append(StringDecoder2.ResolveString(1901870668));
        content.Append(StringDecoder2.ResolveString(1901870711));
        content.Append(StringDecoder2.ResolveString(1901871014));
        content.Append(StringDecoder2.ResolveString(1901871061));
        content.Append(StringDecoder2.ResolveString(1901870852));
        string proxyUser = AppSettings.GetInstance().GetProxyUser();
        // The proxy user value is written only when it parses as an IPv4 address.
        if (!string.IsNullOrEmpty(proxyUser) && ProgramHelpers.IsValidIpv4Address(proxyUser))
        {
            content.Append(StringDecoder2.ResolveString(1901870923) + proxyUser + StringDecoder2.ResolveString(1901978033));
        }
        content.Append(StringDecoder2.ResolveString(1901870940));
        content.Append(StringDecoder2.ResolveString(1901870221));
        content.Append(PortBlockBuilder.Build(port));
        content.Append('\n');
        try
        {
            if (!ConfigTemplate.GetCurrent().IsActive())
            {
                content.Append(StringDecoder2.ResolveString(1901870239));
            }
        }
        catch { }
        try
        {
            // A failed delete is ignored; the return value comes from the write alone.
            if (File.Exists(this.configPath)) File.Delete(this.configPath);
        }
        catch { }
        return ProgramHelpers.WriteHiddenFile(this.configPath, content.ToString());
    }

    /// <summary>
    /// Thiết lập trạng thái kết nối OpenVPN [Connected,Disconnected,Connecting..]
    /// </summary>
    /// <param name="sender">Đối tượng gửi trạng thái</param>
    /// <param name="e">Thông tin trạng thái</param>
    private void OnStateChanged(object sender, OpenVPNUtils.States.StateChangedEventArgs e)
    {
        // Exceptions are swallowed so that a failing handler does not throw back into the OpenVPN
        // state callback.
        try
        {
            this.HandleState(e.NewState.ConnectionState);
        }
        catch { }
    }

    private void HandleState(OpenVPNUtils.States.VPNConnectionState connectionState)
    {
        switch (connectionState)
        {
            case OpenVPNUtils.States.VPNConnectionState.Initializing:
                // Avoids a duplicate Connecting while the loop has already reported it.
                if (this.connectLoopRunning || this.GetState() == ConnectionState2.Connecting) return;
                this.RaiseState(ConnectionState2.Connecting);
                return;
            case OpenVPNUtils.States.VPNConnectionState.Running:
                // This flag is what the connect loop polls to stop trying ports.
                this.connected = true;
                this.RaiseState(ConnectionState2.Connected);
                // This also zeroes the byte baselines, so the first delta after connecting equals
                // the whole counter.
                this.StartByteCountTimer();
                try { RouteController.StartRouting(this.activeServer != null ? this.activeServer.mAddress : null); } catch { }
                return;
            case OpenVPNUtils.States.VPNConnectionState.Stopped:
                // The disconnected flag ends WaitForDisconnect early; the UI state is left to the
                // loop while it runs.
                this.disconnected = true;
                this.StopByteCountTimer();
                if (!this.connectLoopRunning) this.RaiseState(ConnectionState2.Disconnected);
                return;
            case OpenVPNUtils.States.VPNConnectionState.Error:
                this.disconnected = true;
                this.StopByteCountTimer();
                if (!this.connectLoopRunning) this.RaiseState(ConnectionState2.Error);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Xử lý log OpenVPN; khi log báo bị từ chối thì ngắt kết nối
    /// </summary>
    /// <param name="sender">Đối tượng gửi</param>
    /// <param name="e">Thông tin log</param>
    private void OnLog(object sender, OpenVPNUtils.LogEventArgs e)
    {
        // After the first match, later lines are ignored until the loop resets the flag for the
        // next port.
        if (this.emptyClientConfig) return;
        if (!LogMessageFilter.ContainsPattern(e != null ? e.Message : null)) return;
        this.emptyClientConfig = true;
        this.RaiseLog(StringDecoder2.ResolveString(1901870266));
        this.StopByteCountTimer();
        // The current connection is captured first so a connection created later is not the one
        // disconnected. Disconnect runs on a pool thread, so the log callback does not wait for
        // it.
        UserSpaceConnection connection = this.activeConnection;
        Task.Run(() =>
        {
            try { if (connection != null) connection.Disconnect(); } catch { }
        });
        if (!this.connectLoopRunning) this.RaiseState(ConnectionState2.Error);
    }

    /// <summary>
    /// Xử lý bóc tách byte sent / receive và thiết lập lại bandwidth
    /// </summary>
    /// <param name="sender">Đối tượng gửi</param>
    /// <param name="e">Thông tin</param>
    private void OnByteCount(object sender, OpenVPNUtils.ByteCountEventArgs e)
    {
        long upBytes = e.m_sent; long downBytes = e.m_recv;
        // Delta since the last report, for example 1500 − 1000 = 500. A counter that restarts
        // lower, such as 200 after 1000, gives a negative value that is clamped to 0.
        long deltaUp = upBytes - this.lastSentBytes;
        if (deltaUp < 0) deltaUp = 0;
        long deltaDown = downBytes - this.lastReceivedBytes;
        if (deltaDown < 0) deltaDown = 0;
        this.lastSentBytes = upBytes;
        this.lastReceivedBytes = downBytes;
        // bytesIn handlers receive the per-tick deltas; bytesOut handlers receive the running
        // totals.
        this.bytesInChanged?.Invoke(deltaUp, deltaDown);
        this.bytesOutChanged?.Invoke(upBytes, downBytes);
    }

    /// <summary>
    /// Thiết lập thời gian của timer kiểm tra byte count
    /// </summary>
    private void StartByteCountTimer()
    {
        this.lastSentBytes = 0L;
        this.lastReceivedBytes = 0L;
        this.StopByteCountTimer();
        // First tick after 1 s, then every 1 s; each tick asks for a byte count, and the reply
        // arrives through OnByteCount.
        this.lastTickTimer = new System.Threading.Timer(this.OnByteCountTick, null, 1000, 1000);
    }

    /// <summary>
    /// Huỷ timer kiểm tra byte count
    /// </summary>
    private void StopByteCountTimer()
    {
        // The field is cleared before Dispose so a second call finds null and does nothing.
        var timer = this.lastTickTimer; this.lastTickTimer = null;
        if (timer != null) timer.Dispose();
    }

    /// <summary>
    /// Hủy connection hiện kết nối tại
    /// </summary>
    private void StopActiveConnection()
    {
        // The field is cleared first so that ticks and Disconnect no longer reach the old
        // connection.
        var conn = this.activeConnection; this.activeConnection = null;
        this.StopByteCountTimer();
        if (conn == null) return;
        try { conn.State.StateChanged -= this.OnStateChanged; } catch { } try { conn.Dispose(); } catch { }
    }

    private void RaiseState(ConnectionState2 state)
    {
        // The state is stored before handlers run, so a handler calling GetState sees the new
        // value. Handlers run on whichever thread raised the state.
        this.SetState(state);
        this.stateChanged?.Invoke(state);
    }

    private void RaiseLog(string message)
    {
        this.logReceived?.Invoke(message);
    }

    /// <summary>
    /// Dừng định tuyến và ngắt kết nối hiện tại
    /// </summary>
    private void Disconnect()
    {
        // Set first so that the connect loop and WaitForDisconnect exit at their next poll.
        this.stopRequested = true;
        this.RaiseState(ConnectionState2.Disconnecting);
        // Routing is stopped before the tunnel is closed. Disconnected is raised even when no
        // connection existed.
        try { RouteController.StopRouting(); } catch { }
        this.StopByteCountTimer();
        try { if (this.activeConnection != null) this.activeConnection.Disconnect(); } catch { }
        this.RaiseState(ConnectionState2.Disconnected);
    }

    private void OnByteCountTick(object state)
    {
        try { if (this.activeConnection != null) this.activeConnection.SendByteCount(); } catch { }
    }
}

/*
 * Coordinates one VPN connection across several client implementations chosen by proxy mode.
 * Depending on the current state, RunConnectionLoop either starts a connection through
 * ConnectAsync or stops the active one through RequestReconnect. ConnectAsync picks the server and
 * client, wires the client's events through AttachClient, and then awaits the connect. From then
 * on, the client's state, byte and log events pass through OnStateChanged and the relay methods to
 * registered listeners. OnStateChanged keeps the connection clock, reports slow connects and
 * errors, starts a background reachability check after connecting, and raises the disconnected
 * event for drops that were not requested.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public sealed class NotificationMessage
{
    public string title { get; set; }
    public string content { get; set; }
}

public sealed class VpnConnectionManager2
{
    IVpnStatusSource activeClient;
    ConnectionState2 currentState;
    event Action<ConnectionState2> stateChanged;
    event Action<long, long> bytesChanged;
    event Action<long, long> speedChanged;
    event Action<string> logReceived;
    event Action disconnected;
    int profileId;
    ServerEntry2 currentServer;
    string currentToken;
    /// <summary>
    /// Nonzero while RunConnectionLoop runs; it is an int so that Interlocked.CompareExchange can
    /// claim it atomically.
    /// </summary>
    int loopRunning;
    /// <summary>
    /// Set by RequestReconnect and cleared by ConnectAsync. While it is true, OnStateChanged does
    /// not raise the disconnected event, so a requested stop is not treated as a drop.
    /// </summary>
    bool stopRequested;
    Task stopTask;
    /// <summary>
    /// Uptime in milliseconds when Connected was first reached, or 0 when not connected.
    /// GetConnectedDuration relies on 0 meaning no connection.
    /// </summary>
    long connectedAt;
    long connectingAt;
    readonly Dictionary<int, IVpnStatusSource> clients = new Dictionary<int, IVpnStatusSource>();
    readonly object stopLock = new object();

    public VpnConnectionManager2()
    {
        // Only modes 0, 1 and 3 get clients here. For example, proxy mode 2 has no entry, so
        // ConnectAsync logs and reports Disconnected unless RegisterClient adds a client for it.
        RegisterClient(0, new VpnConnectionManager());
        RegisterClient(1, new VpnController());
        RegisterClient(3, new TunnelController());
    }

    public ConnectionState2 GetState()
    {
        return currentState;
    }

    void SetState(ConnectionState2 state)
    {
        currentState = state;
    }

    public void AddStateChangedListener(Action<ConnectionState2> listener)
    {
        stateChanged += listener;
    }

    public void RemoveStateChangedListener(Action<ConnectionState2> listener)
    {
        stateChanged -= listener;
    }

    public void AddBytesListener(Action<long, long> listener)
    {
        bytesChanged += listener;
    }

    public void RemoveBytesListener(Action<long, long> listener)
    {
        bytesChanged -= listener;
    }

    public void AddSpeedListener(Action<long, long> listener)
    {
        speedChanged += listener;
    }

    public void RemoveSpeedListener(Action<long, long> listener)
    {
        speedChanged -= listener;
    }

    public void AddLogListener(Action<string> listener)
    {
        logReceived += listener;
    }

    public void RemoveLogListener(Action<string> listener)
    {
        logReceived -= listener;
    }

    public void AddDisconnectedListener(Action listener)
    {
        disconnected += listener;
    }

    public void RemoveDisconnectedListener(Action listener)
    {
        disconnected -= listener;
    }

    public void RegisterClient(int mode, IVpnStatusSource client)
    {
        clients[mode] = client;
    }

    public ServerEntry2 GetSelectedServer()
    {
        return ServerService.GetDefaultServer(NetworkHelper.GetProxyMode());
    }

    public int GetProfileId()
    {
        return profileId;
    }

    void SetProfileId(int e)
    {
        profileId = e;
    }

    public ServerEntry2 GetCurrentServer()
    {
        return currentServer;
    }

    void SetCurrentServer(ServerEntry2 e)
    {
        currentServer = e;
    }

    public string GetCurrentToken()
    {
        return currentToken;
    }

    void SetCurrentToken(string e)
    {
        currentToken = e;
    }

    public async Task RunConnectionLoop()
    {
        // Only one loop runs at a time. A second caller sees 1, returns at once and does not wait
        // for the running loop.
        if (Interlocked.CompareExchange(ref loopRunning, 1, 0) != 0)
        {
            return;
        }
        try
        {
            ConnectionState2 state = GetState();
            if (state == ConnectionState2.Disconnecting)
            {
                return;
            }
            if (state == ConnectionState2.Connecting || state == ConnectionState2.Connected)
            {
                // In the Connecting or Connected state, this call stops the active client instead
                // of connecting.
                await RequestReconnect();
            }
            else
            {
                await ConnectAsync();
            }
        }
        finally
        {
            loopRunning = 0;
        }
    }

    public async Task ConnectAsync()
    {
        // Cleared first so that drops and errors from this new attempt raise the disconnected
        // event again.
        stopRequested = false;
        int mode = NetworkHelper.GetProxyMode();
        ServerEntry2 server = ServerService.GetDefaultServer(mode);
        // The server pool applies only in mode 1 and only while VpnServerManager reports a
        // connection. With no ready slots, the method logs and returns without changing state.
        bool useServerPool = mode == 1 && VpnServerManager.IsConnected();
        if (useServerPool)
        {
            if (VpnServerManager.CountReadySlots() == 0)
            {
                OnLog(StringDecoder2.ResolveString(1901878762));
                return;
            }
            if (server == null)
            {
                server = VpnServerManager.GetActiveServer();
            }
        }
        if (server == null)
        {
            OnLog(StringDecoder2.ResolveString(1901871757));
            return;
        }
        IVpnStatusSource client;
        if (!clients.TryGetValue(mode, out client) || client == null)
        {
            OnLog(StringDecoder2.ResolveString(1901871854));
            OnStateChanged(ConnectionState2.Disconnected);
            return;
        }
        SetProfileId(mode);
        SetCurrentServer(server);
        // The token holds the pool's server-name summary only when the pool is used, and null
        // otherwise.
        SetCurrentToken(useServerPool ? VpnServerManager.GetServerNamesSummary() : null);
        // Attaching before the Connecting transition and the awaited connect means that state
        // events raised during the connect reach OnStateChanged.
        AttachClient(client);
        OnStateChanged(ConnectionState2.Connecting);
        try
        {
            await client.ConnectAsync(server);
        }
        catch (Exception ex)
        {
            // Crash logging is skipped when the license check says the feature is blocked. A
            // failure inside the logger is swallowed so that the Error state below is still set.
            if (!IsFeatureBlocked())
            {
                try
                {
                    CrashLogger.LogException(ex, StringDecoder2.ResolveString(1901871683), false);
                }
                catch
                {
                }
            }
            OnLog(StringDecoder2.ResolveString(1901871709) + ex.Message);
            OnStateChanged(ConnectionState2.Error);
        }
    }

    public Task RequestReconnect()
    {
        // The lock makes concurrent callers share one stop task, so DisconnectAsync is issued once
        // per stop.
        lock (stopLock)
        {
            stopRequested = true;
            if (stopTask != null && !stopTask.IsCompleted)
            {
                return stopTask;
            }
            stopTask = StopClientAsync();
            return stopTask;
        }
    }

    private async Task StopClientAsync()
    {
        if (activeClient == null)
        {
            OnStateChanged(ConnectionState2.Disconnected);
            return;
        }
        OnStateChanged(ConnectionState2.Disconnecting);
        try
        {
            // After a successful disconnect call, the final state comes only from the client's own
            // state events. A failed call sets the Error state.
            await activeClient.DisconnectAsync();
        }
        catch
        {
            OnStateChanged(ConnectionState2.Error);
        }
    }

    void AttachClient(IVpnStatusSource client)
    {
        // Re-attaching the same client would subscribe the handlers twice and double every relayed
        // event.
        if (activeClient == client)
        {
            return;
        }
        if (activeClient != null)
        {
            activeClient.UnsubscribeState(OnClientStateChanged);
            // Unsubscribe and subscribe both pair BytesIn with OnClientBytes and BytesOut with
            // OnClientSpeed; the pairs must stay matched, or the old handlers remain attached.
            activeClient.UnsubscribeBytesIn(OnClientBytes);
            activeClient.UnsubscribeBytesOut(OnClientSpeed);
            activeClient.UnsubscribeLog(OnClientLog);
        }
        activeClient = client;
        activeClient.SubscribeState(OnClientStateChanged);
        activeClient.SubscribeBytesIn(OnClientBytes);
        activeClient.SubscribeBytesOut(OnClientSpeed);
        activeClient.SubscribeLog(OnClientLog);
    }

    void OnClientStateChanged(ConnectionState2 state)
    {
        OnStateChanged(state);
    }

    void OnClientLog(string message)
    {
        OnLog(message);
    }

    void OnClientBytes(long currentValue, long totalValue)
    {
        Action<long, long> handler = bytesChanged;
        if (handler != null)
        {
            handler(currentValue, totalValue);
        }
    }

    void OnClientSpeed(long currentValue, long totalValue)
    {
        Action<long, long> handler = speedChanged;
        if (handler != null)
        {
            handler(currentValue, totalValue);
        }
    }

    void OnStateChanged(ConnectionState2 state)
    {
        // The previous state is read before SetState so that ReportTransition and the disconnected
        // check can compare the old state with the new one.
        ConnectionState2 previous = GetState();
        if (state == ConnectionState2.Connected)
        {
            // Only the first Connected sets the clock, so a repeated Connected event does not
            // restart the duration. Connecting and Disconnecting leave the clock unchanged.
            if (connectedAt == 0L)
            {
                connectedAt = NtpClock.GetUptimeMilliseconds();
            }
        }
        else if (state == ConnectionState2.Disconnected || state == ConnectionState2.Error)
        {
            connectedAt = 0L;
        }
        SetState(state);
        Action<ConnectionState2> handler = stateChanged;
        if (handler != null)
        {
            handler(state);
        }
        try
        {
            ReportTransition(previous, state);
        }
        catch
        {
        }
        // Only unrequested drops count: Error from any state, or Disconnected directly from
        // Connected. Example: the sequence Connected, Disconnecting, Disconnected does not fire
        // here, because the previous state is Disconnecting.
        if ((state == ConnectionState2.Error || (state == ConnectionState2.Disconnected && previous == ConnectionState2.Connected)) && !stopRequested)
        {
            Action disconnectedHandler = disconnected;
            if (disconnectedHandler != null)
            {
                disconnectedHandler();
            }
        }
    }

    public TimeSpan GetConnectedDuration()
    {
        // Example: connectedAt 10000 and a current uptime of 70000 give 60 seconds.
        if (connectedAt <= 0L)
        {
            return TimeSpan.Zero;
        }
        return TimeSpan.FromMilliseconds((double)(NtpClock.GetUptimeMilliseconds() - connectedAt));
    }

    void OnLog(string message)
    {
        Action<string> handler = logReceived;
        if (handler != null)
        {
            handler(message);
        }
    }

    void ReportTransition(ConnectionState2 previous, ConnectionState2 state)
    {
        if (state == ConnectionState2.Connecting)
        {
            connectingAt = NtpClock.GetUptimeMilliseconds();
            return;
        }
        string context = StringDecoder2.ResolveString(1901871740) + GetProfileId().ToString() + StringDecoder2.ResolveString(1901872015) + (GetCurrentServer() != null ? GetCurrentServer().mName : StringDecoder2.ResolveString(1901961827));
        if (state == ConnectionState2.Connected && previous == ConnectionState2.Connecting)
        {
            // Example: connectingAt 5000 and now 30000 give an elapsed time of 25000, which is
            // over the 20000 ms limit, so a slow connect is reported. An unset connectingAt gives
            // 0, so nothing is reported.
            long elapsed = connectingAt > 0L ? NtpClock.GetUptimeMilliseconds() - connectingAt : 0L;
            if (elapsed > 20000L)
            {
                ErrorReporter.Report(StringDecoder2.ResolveString(1901872004), StringDecoder2.ResolveString(1901872017) + elapsed.ToString() + StringDecoder2.ResolveString(1901872048) + context + StringDecoder2.ResolveString(1901982739));
            }
            StartConnectivityCheck(context);
            return;
        }
        if (state == ConnectionState2.Error)
        {
            if (IsFeatureBlocked())
            {
                return;
            }
            ErrorReporter.Report(StringDecoder2.ResolveString(1901872077), StringDecoder2.ResolveString(1901872082) + context + StringDecoder2.ResolveString(1901982739));
        }
    }

    bool IsFeatureBlocked()
    {
        try
        {
            return !LicenseValidator.CanUseFeature(AccountService.GetCurrentAccount(), GetCurrentServer());
        }
        catch
        {
            // Any failure of the license check counts as not blocked, so logging and reports still
            // happen.
            return false;
        }
    }

    void StartConnectivityCheck(string context)
    {
        // Runs on the thread pool and is not awaited, so the state change that started it returns
        // at once.
        Task.Run(() =>
        {
            // Each attempt tries two hosts for up to 1500 ms each, then sleeps 1500 ms. Six failed
            // attempts therefore take about 27 seconds, and a report follows only if the state is
            // still Connected.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                if (GetState() != ConnectionState2.Connected)
                {
                    return;
                }
                if (CanReach(StringDecoder2.ResolveString(1901978964), 443) || CanReach(StringDecoder2.ResolveString(1901978970), 443))
                {
                    return;
                }
                try
                {
                    Thread.Sleep(1500);
                }
                catch
                {
                }
            }
            if (GetState() == ConnectionState2.Connected)
            {
                ErrorReporter.Report(StringDecoder2.ResolveString(1901878667), string.Concat(StringDecoder2.ResolveString(1901878681), context, StringDecoder2.ResolveString(1901982739)));
            }
        });
    }

    static bool CanReach(string host, int port)
    {
        Socket socket = null;
        try
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult result = socket.BeginConnect(host, port, null, null);
            // When the wait times out, the method returns false and the finally block closes the
            // socket, which abandons the pending connect.
            if (result.AsyncWaitHandle.WaitOne(1500) && socket.Connected)
            {
                socket.EndConnect(result);
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Manages a single IPv4 tunnel. Connect validates its inputs and connects a UdpConnection with
 * optional relay endpoints. It then opens a PipeChannel, applies interface configuration, and
 * starts a background pump thread that sends packets read from the pipe plus a keep-alive task;
 * received data is written back into the pipe. Only after every step succeeds are the pieces
 * published into static fields under sessionLock, and any failure unwinds what was created.
 * Disconnect detaches those fields under the lock and releases them in a fixed order, while
 * traffic statistics run separately on a one-second timer over an interface's IPv4 counters.
 */
using System;

/// <summary>
/// VPN 隧道管理：建立 UDP 隧道、配置本地虚拟网卡并转发 IPv4 数据包
/// </summary>
public static class TunnelManager
{
    /// <summary>
    /// Passed to ConnectAsync together with the count 3 when Connect opens the connection.
    /// </summary>
    static readonly TimeSpan reconnectDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Used as the wait between heartbeat attempts in RunKeepAliveAsync, so the first heartbeat
    /// goes out 15 seconds after the task starts.
    /// </summary>
    static readonly TimeSpan postRenewNewSessionDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// current, currentPipe, currentDriver, cancellation and currentDns are written together under
    /// this lock; Connect sets tunThread and supervisorTask just before that publish.
    /// </summary>
    static readonly object sessionLock = new object();

    static UdpConnection current;
    static PipeChannel currentPipe;
    static IpInterfaceConfig currentDriver;
    static System.Threading.CancellationTokenSource cancellation;
    static System.Threading.Thread tunThread;
    static System.Threading.Tasks.Task supervisorTask;
    static ProcessNetworkWatcher currentDns;

    /// <summary>
    /// tunBytes fields are running totals since StartTrafficStats; networkBytes fields hold the
    /// last raw counter reading used to compute each tick's delta.
    /// </summary>
    static long tunBytesSent;
    static long tunBytesReceived;
    static long networkBytesSent;
    static long networkBytesReceived;
    static System.Threading.Timer statsTimer;
    static System.Threading.Timer tunBitsTimer;

    static long tunBitsSentTotal;
    static long tunBitsReceivedTotal;
    static byte tunBitsStatus1;
    static byte tunBitsStatus2;
    static byte tunBitsStatus3;

    /// <summary>
    /// Held while StartTrafficStats takes the counter baseline and creates statsTimer, and while
    /// StopTrafficStats disposes it.
    /// </summary>
    static readonly object statsLock = new object();

    public static bool IsConnected()
    {
        // True from the moment Connect publishes a session until Disconnect clears it.
        lock (sessionLock) return current != null;
    }

    static void SetTunBitsStatusBytes(UdpConnection session, byte status1, byte status2, byte status3)
    {
    }

    static void ClearTunBitsSpeedStatus()
    {
    }

    /// <summary>
    /// 启动 VPN 隧道
    /// </summary>
    public static bool Connect(ServerConfig serverConfig, AuthInfo authInfo, TunnelOptions options)
    {
        // Each validation failure returns false before anything is created, so these early exits
        // need no cleanup.
        if (serverConfig == null || authInfo == null || options == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(serverConfig.GetEndpoint()))
        {
            return false;
        }

        // The key must be exactly 32 bytes; null or any other length is rejected.
        if (authInfo.GetKey() == null || authInfo.GetKey().Length != 32)
        {
            return false;
        }

        // The endpoint may be an IP literal or a host name with a port; TryParseIpEndpoint
        // resolves names to the first IPv4 address.
        if (!TryParseIpEndpoint(serverConfig.GetEndpoint(), out System.Net.IPEndPoint serverEndpoint))
        {
            return false;
        }

        System.Net.IPEndPoint failoverPrimary = null;
        System.Net.IPEndPoint failoverSecondary = null;
        byte failoverPrimaryGroup = 0;
        byte failoverSecondaryGroup = 0;
        // Relays are read only when DNS is not disabled; a relay that is missing or fails to parse
        // is silently skipped, leaving its endpoint null and its priority 0.
        if (!options.GetDisableDns())
        {
            if (serverConfig.GetPrimaryRelay() != null && !string.IsNullOrEmpty(serverConfig.GetPrimaryRelay().GetAddress()) &&
                TryParseIpEndpoint(serverConfig.GetPrimaryRelay().GetAddress(), out System.Net.IPEndPoint p1))
            {
                failoverPrimary = p1;
                failoverPrimaryGroup = serverConfig.GetPrimaryRelay().GetPriority();
            }

            if (serverConfig.GetSecondaryRelay() != null && !string.IsNullOrEmpty(serverConfig.GetSecondaryRelay().GetAddress()) &&
                TryParseIpEndpoint(serverConfig.GetSecondaryRelay().GetAddress(), out System.Net.IPEndPoint p2))
            {
                failoverSecondary = p2;
                failoverSecondaryGroup = serverConfig.GetSecondaryRelay().GetPriority();
            }
        }

        lock (sessionLock)
        {
            // While a session is published, a further Connect returns false and leaves the running
            // session untouched.
            if (current != null)
            {
                return false;
            }
        }

        // Each resource is kept in a local as it is created, so the cleanup after the try block
        // releases exactly the ones that exist.
        UdpConnection heartbeatClient = null;
        PipeChannel dataFlow = null;
        IpInterfaceConfig driver = null;
        System.Threading.CancellationTokenSource cts = null;
        ProcessNetworkWatcher dns = null;

        try
        {
            TunnelSession connection = new TunnelSession();
            cts = new System.Threading.CancellationTokenSource();

            KeyGenerator echoKey = KeyGenerator.Generate();

            heartbeatClient = new UdpConnection(serverEndpoint, authInfo.GetClientId(), authInfo.GetKey(),
                echoKey, failoverPrimary, failoverPrimaryGroup, failoverSecondary, failoverSecondaryGroup, 300);

            heartbeatClient.AddErrorHandler(delegate(Exception ex)
            {
            });

            // This handler cancels whatever source is in the static cancellation field at the time
            // it fires, not the local cts, which stops the pump and keep-alive of the published
            // session.
            heartbeatClient.AddDisconnectedHandler(delegate
            {
                try
                {
                    if (cancellation != null) cancellation.Cancel();
                }
                catch
                {
                }
            });

            bool connected;
            try
            {
                // Blocks synchronously; an exception counts as not connected, and either way a
                // failure falls through to the cleanup path that returns false.
                connected = heartbeatClient.ConnectAsync(reconnectDelay, 3, cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                connected = false;
            }

            if (connected)
            {
                PeerSession session = heartbeatClient.GetSession();
                // The same resolved name is used for this pipe, the interface configuration, the
                // route lookup and FindTunDriverAdapter, which ties them to one adapter.
                dataFlow = new PipeChannel(StringDecoder2.ResolveString(1901961875), StringDecoder2.ResolveString(1901955734), 16777216u);

                driver = new IpInterfaceConfig(StringDecoder2.ResolveString(1901961875), session.GetLocalAddress(), session.GetRemoteAddress(),
                    session.GetFlags(), session.GetRelayAddress(), serverEndpoint.Address);
                // Only relays that parsed earlier are handed to the interface configuration.
                if (failoverPrimary != null)
                {
                    driver.SetSecondaryAddress(failoverPrimary.Address);
                }
                if (failoverSecondary != null)
                {
                    driver.SetTertiaryAddress(failoverSecondary.Address);
                }
                // Forwarding follows UseDefaultRoute, while EnableLogging drives both the auto-IP
                // flag and, below, whether the process network watcher is created.
                driver.SetForwardingEnabled(options.GetUseDefaultRoute());
                driver.SetAutoIpEnabled(options.GetEnableLogging());
                // Applied before any thread starts; both failure cleanup and Disconnect call
                // Revert to undo it.
                driver.Apply();

                if (options.GetEnableLogging())
                {
                    try
                    {
                        // Only a positive interface index creates the watcher. If this block
                        // throws, a partly built watcher is disposed and Connect continues without
                        // it rather than failing.
                        int metric = RoutingTable.GetInterfaceIndex(StringDecoder2.ResolveString(1901961875));
                        if (metric > 0)
                        {
                            dns = ProcessNetworkWatcher.CreateWithDefaults(session.GetRemoteAddress().ToString(), metric, delegate(string msg) { });
                            dns.Start();
                        }
                    }
                    catch
                    {
                        try
                        {
                            if (dns != null) dns.Dispose();
                        }
                        catch
                        {
                        }

                        dns = null;
                    }
                }

                // Received data is routed into the pipe before the pump starts, and the pump and
                // keep-alive share cts.Token so one Cancel stops both.
                connection.adapter = dataFlow;
                heartbeatClient.AddDataReceivedHandler(connection.ForwardPacket);

                connection.stopToken = cts.Token;
                connection.tunnel = heartbeatClient;

                // A background thread does not keep the process alive; it loops until the token is
                // cancelled, the pipe closes, or TryReceive fails.
                tunThread = new System.Threading.Thread(connection.RunPump);
                tunThread.IsBackground = true;
                tunThread.Name = StringDecoder2.ResolveString(1901955749);
                tunThread.Start();

                connection.keepAliveTunnel = heartbeatClient;
                connection.cancelToken = cts.Token;

                supervisorTask = System.Threading.Tasks.Task.Run(new Func<System.Threading.Tasks.Task>(connection.RunKeepAliveAsync));

                // Publishing happens only after every step above succeeded, so IsConnected stays
                // false after any earlier failure.
                lock (sessionLock)
                {
                    current = heartbeatClient;
                    currentPipe = dataFlow;
                    currentDriver = driver;
                    cancellation = cts;
                    currentDns = dns;
                }

                SetTunBitsStatusBytes(heartbeatClient, serverConfig.GetMode(), failoverPrimaryGroup, failoverSecondaryGroup);
                return true;
            }
        }
        catch (Exception)
        {
        }

        // Reached both when the connection attempt failed and when any step threw. The watcher,
        // interface configuration and pipe are undone first, then the token is cancelled, the
        // connection disconnected and disposed, and the source disposed; each step has its own try
        // so one failure does not skip the rest.
        try
        {
            if (dns != null) dns.Dispose();
        }
        catch
        {
        }

        try
        {
            if (driver != null) driver.Revert();
        }
        catch
        {
        }

        try
        {
            if (dataFlow != null) dataFlow.Dispose();
        }
        catch
        {
        }

        try
        {
            if (cts != null) cts.Cancel();
        }
        catch { }

        try
        {
            if (heartbeatClient != null) heartbeatClient.DisconnectAsync().GetAwaiter().GetResult();
        }
        catch { }

        try
        {
            if (heartbeatClient != null) heartbeatClient.Dispose();
        }
        catch
        {
        }

        try
        {
            if (cts != null) cts.Dispose();
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// 停止 VPN 隧道
    /// </summary>
    public static void Disconnect()
    {
        ClearTunBitsSpeedStatus();
        UdpConnection session;
        System.Threading.CancellationTokenSource cts;
        PipeChannel dataFlow;
        IpInterfaceConfig driver;
        ProcessNetworkWatcher dns;
        System.Threading.Thread t;
        System.Threading.Tasks.Task task;
        // Every field is swapped to null under the lock, so IsConnected turns false at once and a
        // concurrent Disconnect finds nulls and does nothing.
        lock (sessionLock)
        {
            session = current;
            current = null;
            dataFlow = currentPipe;
            currentPipe = null;
            driver = currentDriver;
            currentDriver = null;
            dns = currentDns;
            currentDns = null;
            cts = cancellation;
            cancellation = null;
            t = tunThread;
            tunThread = null;
            task = supervisorTask;
            supervisorTask = null;
        }

        try
        {
            // Cancelling first ends the keep-alive delay and signals the pump loop to stop before
            // its resources go away.
            if (cts != null) cts.Cancel();
        }
        catch
        {
        }

        try
        {
            if (dns != null) dns.Dispose();
        }
        catch
        {
        }

        try
        {
            if (driver != null) driver.Revert();
        }
        catch
        {
        }

        try
        {
            // Waits are bounded (2 seconds here, 1 second for the task) so Disconnect returns even
            // if either never finishes; the pipe is disposed only after this join attempt.
            if (t != null) t.Join(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        try
        {
            if (dataFlow != null) dataFlow.Dispose();
        }
        catch
        {
        }

        try
        {
            // The connection is disconnected synchronously before being disposed, as in Connect's
            // cleanup.
            if (session != null) session.DisconnectAsync().GetAwaiter().GetResult();
        }
        catch { }

        try
        {
            if (session != null) session.Dispose();
        }
        catch { }

        try
        {
            if (task != null) task.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }

        try
        {
            // Disposed last, after the keep-alive task had its chance to observe cancellation.
            if (cts != null) cts.Dispose();
        }
        catch
        {
        }
    }

    public static void StartTrafficStats(Action<long, long, string, string> callback)
    {
        Action<long, long, string, string> statsCallback = callback;
        // Any earlier timer is stopped first, so only one statistics timer runs at a time.
        StopTrafficStats();
        
        System.Net.NetworkInformation.NetworkInterface adapter = null;
        // Up to 5 lookups with a 1-second sleep after each miss; if the adapter never appears,
        // about 5 seconds pass and the method returns without starting a timer or calling the
        // callback.
        for (int retry = 0; retry < 5; retry++)
        {
            adapter = FindTunDriverAdapter();
            if (adapter != null) break;
            System.Threading.Thread.Sleep(1000);
        }
        
        if (adapter == null)
        {
            return;
        }

        lock (statsLock)
        {
            // The baseline is taken from the current counters and the totals reset to 0, so the
            // first tick reports only traffic since this call.
            System.Net.NetworkInformation.IPv4InterfaceStatistics ipv4Stats = adapter.GetIPv4Statistics();
            networkBytesSent = ipv4Stats.BytesSent;
            networkBytesReceived = ipv4Stats.BytesReceived;
            tunBytesSent = 0;
            tunBytesReceived = 0;

            // Fires every 1000 ms, first after 1000 ms; any exception in a tick is swallowed so
            // the timer keeps running.
            statsTimer = new System.Threading.Timer(new System.Threading.TimerCallback(delegate(object state)
            {
                try
                {
                    System.Net.NetworkInformation.IPv4InterfaceStatistics currentStats = adapter.GetIPv4Statistics();
                    long currentSent = currentStats.BytesSent;
                    long currentReceived = currentStats.BytesReceived;

                    // Example: a baseline of 10000 sent bytes and a reading of 10600 gives a delta
                    // of 600, the total rises by 600 and the baseline becomes 10600. A counter
                    // that went down yields a negative delta, which is clamped to 0.
                    long sentDelta = currentSent - networkBytesSent;
                    long receivedDelta = currentReceived - networkBytesReceived;

                    if (sentDelta < 0) sentDelta = 0;
                    if (receivedDelta < 0) receivedDelta = 0;

                    tunBytesSent += sentDelta;
                    tunBytesReceived += receivedDelta;

                    networkBytesSent = currentSent;
                    networkBytesReceived = currentReceived;

                    string formattedSent = ProgramHelpers.FormatByteSize(tunBytesSent);
                    string formattedReceived = ProgramHelpers.FormatByteSize(tunBytesReceived);

                    if (statsCallback != null)
                    {
                        statsCallback(tunBytesSent, tunBytesReceived, formattedSent, formattedReceived);
                    }
                }
                catch (Exception)
                {
                }
            }), null, 1 * 1000, 1 * 1000);
        }
    }

    public static void StopTrafficStats()
    {
        // Does nothing when no timer exists; clearing the field lets a later StartTrafficStats
        // create a new one.
        lock (statsLock)
        {
            if (statsTimer != null)
            {
                try
                {
                    statsTimer.Dispose();
                }
                catch
                {
                }
                statsTimer = null;
            }
        }
    }

    public static void ProbeAdapter()
    {
        try
        {
            // Only when the named adapter is found and up is a PipeChannel opened and then
            // immediately disposed; any error is swallowed, so callers get no result.
            if (FindTunDriverAdapter() == null)
            {
                return;
            }

            using (PipeChannel probe = new PipeChannel(StringDecoder2.ResolveString(1901961875), StringDecoder2.ResolveString(1901955734), 16777216u))
            {
            }
        }
        catch (Exception)
        {
        }
    }

    static void TunneldataFlow2Dat(PipeChannel dataFlow, UdpConnection client, System.Threading.CancellationToken token)
    {
        // 65536 bytes covers the largest IPv4 packet, whose 16-bit total length field tops out at
        // 65535.
        byte[] buf = new byte[65536];
        while (!token.IsCancellationRequested && !dataFlow.IsClosed())
        {
            int bytesRead;
            // A false result from TryReceive ends the pump.
            if (!dataFlow.TryReceive(buf, out bytesRead, token)) break;
            // A packet is forwarded only if it is at least 20 bytes (the minimum IPv4 header), has
            // version nibble 4 (first byte 0x45 >> 4 is 4, while IPv6's 0x60 gives 6), and the
            // session is Connected; anything else is dropped, and send errors are ignored so the
            // loop continues.
            if (bytesRead >= 20 && (buf[0] >> 4) == 4 && client.GetSession().GetPhase() == ConnectionState4.Connected)
            {
                try
                {
                    client.SendAsync(buf, 0, bytesRead).GetAwaiter().GetResult();
                }
                catch
                {
                }
            }
        }
    }

    static System.Net.NetworkInformation.NetworkInterface FindTunDriverAdapter()
    {
        try
        {
            // Returns the first interface whose name matches case-insensitively and whose status
            // is Up, or null if there is none or enumeration throws.
            return System.Linq.Enumerable.FirstOrDefault(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(), 
                (nic) => nic.Name.Equals(StringDecoder2.ResolveString(1901961875), StringComparison.OrdinalIgnoreCase) 
                       && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
        }
        catch { return null; }
    }

    static bool TryParseIpEndpoint(string input, out System.Net.IPEndPoint endpoint)
    {
        endpoint = null;
        if (string.IsNullOrEmpty(input)) return false;
        int colon = input.LastIndexOf(':');
        if (colon < 0 || colon == input.Length - 1) return false;
        string ipPart = input.Substring(0, colon).Trim();
        int port;
        if (!int.TryParse(input.Substring(colon + 1).Trim(), out port)) return false;
        if (port <= 0 || port > 65535) return false;

        System.Net.IPAddress ip;
        if (System.Net.IPAddress.TryParse(ipPart, out ip))
        {
            endpoint = new System.Net.IPEndPoint(ip, port);
            return true;
        }

        try
        {
            // Host names are resolved with a blocking DNS lookup; only the first IPv4 address is
            // used, and a name with no IPv4 address or a lookup that throws returns false.
            System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses(ipPart);
            ip = System.Linq.Enumerable.FirstOrDefault(addrs, (addr) => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ip == null) return false;
            endpoint = new System.Net.IPEndPoint(ip, port);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Holds what the pump thread, the received-data handler and the keep-alive task need. Connect
    /// sets both connection fields to the same connection and both tokens to the same cts.Token.
    /// </summary>
    sealed class TunnelSession
    {
        public PipeChannel adapter;
        public UdpConnection tunnel;
        public System.Threading.CancellationToken stopToken;
        public System.Threading.CancellationToken cancelToken;
        public UdpConnection keepAliveTunnel;

        internal void ForwardPacket(byte[] data, int off, int len)
        {
            try
            {
                // Writes received data into the pipe; failures are ignored so one bad write does
                // not break the connection's receive path.
                adapter.TrySend(data, off, len);
            }
            catch
            {
            }
        }

        internal void RunPump()
        {
            TunnelManager.TunneldataFlow2Dat(adapter, tunnel, stopToken);
        }

        internal async System.Threading.Tasks.Task RunKeepAliveAsync()
        {
            // Waits the interval, then sends a heartbeat only while Connected. Cancellation during
            // the wait exits the loop, and heartbeat errors are ignored so the next cycle still
            // runs.
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(TunnelManager.postRenewNewSessionDelay, cancelToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    break;
                }

                try
                {
                    if (keepAliveTunnel.GetSession().GetPhase() == ConnectionState4.Connected)
                    {
                        await keepAliveTunnel.SendHeartbeatAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The address uses the "host:port" form read by TryParseIpEndpoint; the priority is passed to
    /// UdpConnection with the parsed endpoint.
    /// </summary>
    public sealed class RelayEndpoint
    {
        string address;
        byte priority;

        public RelayEndpoint()
        {
        }

        public string GetAddress()
        {
            return address;
        }

        public void SetAddress(string value)
        {
            address = value;
        }

        public byte GetPriority()
        {
            return priority;
        }

        public void SetPriority(byte value)
        {
            priority = value;
        }
    }

    /// <summary>
    /// Connect rejects a null or empty endpoint and one that TryParseIpEndpoint cannot parse; mode
    /// is passed to SetTunBitsStatusBytes after a successful connect.
    /// </summary>
    public sealed class ServerConfig
    {
        string name;
        string endpoint;
        byte mode;
        RelayEndpoint primaryRelay;
        RelayEndpoint secondaryRelay;

        public ServerConfig()
        {
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string GetEndpoint()
        {
            return endpoint;
        }

        public void SetEndpoint(string value)
        {
            endpoint = value;
        }

        public byte GetMode()
        {
            return mode;
        }

        public void SetMode(byte value)
        {
            mode = value;
        }

        public RelayEndpoint GetPrimaryRelay()
        {
            return primaryRelay;
        }

        public void SetPrimaryRelay(RelayEndpoint value)
        {
            primaryRelay = value;
        }

        public RelayEndpoint GetSecondaryRelay()
        {
            return secondaryRelay;
        }

        public void SetSecondaryRelay(RelayEndpoint value)
        {
            secondaryRelay = value;
        }
    }

    /// <summary>
    /// Connect reads UseDefaultRoute, EnableLogging and DisableDns from these options.
    /// </summary>
    public sealed class TunnelOptions
    {
        bool useDefaultRoute;
        bool enableLogging;
        bool allowLan;
        int maxRetries;
        bool disableDns;

        public TunnelOptions()
        {
        }

        public bool GetUseDefaultRoute()
        {
            return useDefaultRoute;
        }

        public void SetUseDefaultRoute(bool value)
        {
            useDefaultRoute = value;
        }

        public bool GetEnableLogging()
        {
            return enableLogging;
        }

        public void SetEnableLogging(bool value)
        {
            enableLogging = value;
        }

        public bool GetAllowLan()
        {
            return allowLan;
        }

        public void SetAllowLan(bool value)
        {
            allowLan = value;
        }

        public int GetMaxRetries()
        {
            return maxRetries;
        }

        public void SetMaxRetries(int value)
        {
            maxRetries = value;
        }

        public bool GetDisableDns()
        {
            return disableDns;
        }

        public void SetDisableDns(bool value)
        {
            disableDns = value;
        }
    }

    /// <summary>
    /// Connect requires a key of exactly 32 bytes and passes the client id and key to
    /// UdpConnection.
    /// </summary>
    public sealed class AuthInfo
    {
        ulong clientId;
        byte[] key;

        public AuthInfo()
        {
        }

        public ulong GetClientId()
        {
            return clientId;
        }

        public void SetClientId(ulong value)
        {
            clientId = value;
        }

        public byte[] GetKey()
        {
            return key;
        }

        public void SetKey(byte[] value)
        {
            key = value;
        }
    }
}

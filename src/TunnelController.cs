using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Manages the connection of the VPN tunnel service.
/// 
/// Responsibilities:
/// - Installs the connection profile and starts the tunnel through the service manager
/// - Stops the tunnel, its helper process and waits for the service to stop
/// - Watches service log messages for failures and disconnects
/// - Tracks traffic statistics (upload and download throughput)
/// - Exposes state, statistics, and error notifications to consumers
/// </summary>
internal sealed class TunnelController : IVpnStatusSource
{
    /// <summary>
    /// Written by SetState from pool threads and from the service log callback without a lock. The
    /// watchdog reads it after its delay.
    /// </summary>
    private ConnectionState2 _state = ConnectionState2.Disconnected;
    private Action<ConnectionState2> _stateChanged;
    private Action<long, long> _trafficUpdated;          // downloadBytesPerSec, uploadBytesPerSec
    private Action<long, long> _trafficTickUpdated;      // cumulative download, upload
    private Action<string> _error;

    // The service log listener is registered only once.
    private bool _logListenerAttached = false;

    // Monitor started flag to avoid starting multiple monitors.
    private bool _statsPolling = false;

    // Poll driver selection.
    private bool _usePipeDriver = false;
    private bool _profileInstalled = false;

    // Traffic sampling state.
    private long _lastRx = 0;
    private long _lastTx = 0;
    /// <summary>
    /// Holds uptime milliseconds from NtpClock, not wall-clock time.
    /// </summary>
    private long _lastTs = 0;
    /// <summary>
    /// Stays false until the first sample of a session arrives. That first sample only sets the
    /// base.
    /// </summary>
    private bool _hasBase = false;

    /// <summary>
    /// Current connection state.
    /// </summary>
    public ConnectionState2 GetState() => _state;

    /// <summary>
    /// Raised when the connection state changes.
    /// </summary>
    public void SubscribeState(Action<ConnectionState2> e)
    {
        // Lock-free add. If another thread swapped the delegate between the read and the write,
        // the loop retries, so concurrent subscribers are never lost.
        Action<ConnectionState2> newHandler, handler;
        do
        {
            handler = _stateChanged;
            newHandler = (Action<ConnectionState2>)Delegate.Combine(handler, e);
        }
        while (Interlocked.CompareExchange(ref _stateChanged, newHandler, handler) != handler);
    }

    public void UnsubscribeState(Action<ConnectionState2> e)
    {
        Action<ConnectionState2> newHandler, handler;
        do
        {
            handler = _stateChanged;
            newHandler = (Action<ConnectionState2>)Delegate.Remove(handler, e);
        }
        while (Interlocked.CompareExchange(ref _stateChanged, newHandler, handler) != handler);
    }

    /// <summary>
    /// Emits traffic speed in bytes per second (download, upload).
    /// </summary>
    public void SubscribeBytesIn(Action<long, long> e)
    {
        Action<long, long> newHandler, handler;
        do
        {
            handler = _trafficUpdated;
            newHandler = (Action<long, long>)Delegate.Combine(handler, e);
        }
        while (Interlocked.CompareExchange(ref _trafficUpdated, newHandler, handler) != handler);
    }

    public void UnsubscribeBytesIn(Action<long, long> e)
    {
        Action<long, long> newHandler, handler;
        do
        {
            handler = _trafficUpdated;
            newHandler = (Action<long, long>)Delegate.Remove(handler, e);
        }
        while (Interlocked.CompareExchange(ref _trafficUpdated, newHandler, handler) != handler);
    }

    /// <summary>
    /// Emits the cumulative counters of each sample (download, upload).
    /// </summary>
    public void SubscribeBytesOut(Action<long, long> e)
    {
        Action<long, long> newHandler, handler;
        do
        {
            handler = _trafficTickUpdated;
            newHandler = (Action<long, long>)Delegate.Combine(handler, e);
        }
        while (Interlocked.CompareExchange(ref _trafficTickUpdated, newHandler, handler) != handler);
    }

    public void UnsubscribeBytesOut(Action<long, long> e)
    {
        Action<long, long> newHandler, handler;
        do
        {
            handler = _trafficTickUpdated;
            newHandler = (Action<long, long>)Delegate.Remove(handler, e);
        }
        while (Interlocked.CompareExchange(ref _trafficTickUpdated, newHandler, handler) != handler);
    }

    /// <summary>
    /// Error notification callback (string for simplicity).
    /// </summary>
    public void SubscribeLog(Action<string> e)
    {
        Action<string> newHandler, handler;
        do
        {
            handler = _error;
            newHandler = (Action<string>)Delegate.Combine(handler, e);
        }
        while (Interlocked.CompareExchange(ref _error, newHandler, handler) != handler);
    }

    public void UnsubscribeLog(Action<string> e)
    {
        Action<string> newHandler, handler;
        do
        {
            handler = _error;
            newHandler = (Action<string>)Delegate.Remove(handler, e);
        }
        while (Interlocked.CompareExchange(ref _error, newHandler, handler) != handler);
    }

    /// <summary>
    /// Establishes a connection for the specified server node, or for the premium server when none is given.
    /// The operation is asynchronous and reports state changes via callback.
    /// </summary>
    public Task ConnectAsync(ServerEntry2 node)
    {
        return Task.Run(() =>
        {
            // A null node falls back to the premium server. If there is still no server, or no
            // account, the state becomes Error and nothing throws.
            ServerEntry2 server = node ?? AppSettings.GetInstance().GetPremiumServer();
            VpnAccount raw = AppSettings.GetInstance().GetAccount();       // session keys + allocated_ips

            if (server == null || raw == null)
            {
                SetState(ConnectionState2.Error);
                return;
            }

            // Missing keys throw and fault the returned task. State is not set to Error here and
            // stays as it was, because Connecting is set only afterwards.
            if (string.IsNullOrWhiteSpace(raw.wg_private_key) ||
                string.IsNullOrWhiteSpace(raw.wg_public_key) ||
                string.IsNullOrWhiteSpace(raw.wg_allocated_ips))
                throw new InvalidOperationException(StringDecoder2.ResolveString(1901870542));

            // The listener is attached before the install so that service messages sent during the
            // install reach OnServiceLog.
            AttachLogListener();

            SetState(ConnectionState2.Connecting);
            OpenVpnServiceManager.PackageInfo priv = new OpenVpnServiceManager.PackageInfo
            {
                Title = raw.wg_private_key,
                LegacyTitle = raw.wg_preshared_key,
                Version = raw.wg_public_key,
                Publisher = raw.wg_allocated_ips
            };

            OpenVpnServiceManager.ConfigOptions options = new OpenVpnServiceManager.ConfigOptions();
            options.Device = AppSettings.GetInstance().GetLoginName();
            options.Description = AppSettings.GetInstance().GetDeviceName();
            options.MtuSize = AppSettings.GetInstance().GetLocalPort();
            options.KeepAliveInterval = AppSettings.GetInstance().GetDelaySeconds();

            // ConfigFile is the address, a separator and the port joined together.
            OpenVpnServiceManager.VpnProfile peer = new OpenVpnServiceManager.VpnProfile
            {
                Id = 0,
                Name = server.mName,
                Remote = server.mCountry,
                ConfigFile = string.Concat(server.mAddress, StringDecoder2.ResolveString(1901984026), server.port.ToString()),
                Credentials = server.gateway_ip
            };

            bool ok = false;
            // Always false in this method, so the service monitor and the watchdog are used after
            // connecting.
            _usePipeDriver = false;
            _profileInstalled = false;

            try
            {
                // Any leftover helper process is stopped before installing. Failures here are
                // ignored.
                OpenVpnRunner.StopProcess();
            }
            catch
            {
            }

            try
            {
                // An exception from the install counts the same as a false result.
                ok = OpenVpnServiceManager.InstallProfile(peer, priv, options);
            }
            catch
            {
                ok = false;
            }

            if (ok)
            {
                _profileInstalled = true;
            }

            if (ok)
            {
                // Connected is reported as soon as the install returns true. The watchdog checks
                // for real traffic later.
                SetState(ConnectionState2.Connected);

                // Sampling starts only after Connected has been raised.
                StartTrafficSampling();
                StartWatchdog();
            }
            else
            {
                SetState(ConnectionState2.Error);
            }
        });
    }

    /// <summary>
    /// Disconnects the active connection and waits for the service to stop.
    /// </summary>
    public Task DisconnectAsync()
    {
        return Task.Run(() =>
        {
            SetState(ConnectionState2.Disconnecting);

            // Must run before _usePipeDriver is cleared below, because it reads that flag to pick
            // which monitor to stop.
            StopTrafficSampling();

            try
            {
                OpenVpnRunner.StopProcess();
            }
            catch
            {
            }

            try
            {
                // The process is looked up by name but killed by path. After a 300 ms wait it is
                // checked again. If it is still running, an error is raised and the disconnect
                // carries on.
                string processName = Path.GetFileNameWithoutExtension(StringDecoder2.ResolveString(1901899226));
                if (Process.GetProcessesByName(processName).Length != 0)
                {
                    ProgramHelpers.KillProcessByPath(StringDecoder2.ResolveString(1901899226));
                    Thread.Sleep(300);
                    if (Process.GetProcessesByName(processName).Length != 0)
                    {
                        RaiseError(StringDecoder2.ResolveString(1901863652));
                    }
                }
            }
            catch
            {
            }

            // The flag is captured before clearing. The pipe path skips the service shutdown
            // entirely.
            bool usedPipeDriver = _usePipeDriver;
            _usePipeDriver = false;
            _profileInstalled = false;
            if (usedPipeDriver)
            {
                SetState(ConnectionState2.Disconnected);
                return;
            }

            string serviceName = null;
            try
            {
                // Read before Disconnect so the service name is still known for the wait below.
                serviceName = OpenVpnServiceManager.GetActiveProfile();
            }
            catch
            {
            }

            try
            {
                OpenVpnServiceManager.Disconnect();
            }
            catch 
            { 
            }

            if (!string.IsNullOrEmpty(serviceName))
            {
                try
                {
                    using (var svc = new ServiceController(StringDecoder2.ResolveString(1901863815) + serviceName))
                    {
                        try
                        {
                            // Waits up to 4 s. A timeout is swallowed, and Refresh re-reads the
                            // status so the check below sees its current value.
                            svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(4));
                        }
                        catch
                        {
                        }

                        svc.Refresh();
                        if (svc.Status != ServiceControllerStatus.Stopped)
                        {
                            RaiseError(StringDecoder2.ResolveString(1901863848));
                        }
                    }
                }
                catch
                {
                }
            }

            // Disconnected is always reported at the end, even if the service did not stop. That
            // case only raises an error.
            SetState(ConnectionState2.Disconnected);
        });
    }

    // -------------------------
    //  State + callbacks
    // -------------------------

    /// <summary>
    /// Updates the internal state and notifies subscribers.
    /// </summary>
    private void SetState(ConnectionState2 s)
    {
        // Handlers run synchronously on the caller's thread, which may be a pool thread or the
        // service log thread. UI handlers must marshal themselves.
        _state = s;
        _stateChanged?.Invoke(s);
    }

    /// <summary>
    /// Forwards an error to subscribers.
    /// </summary>
    private void RaiseError(string msg)
    {
        _error?.Invoke(msg);
    }

    // -------------------------
    //  Service log + watchdog
    // -------------------------

    /// <summary>
    /// Registers the service log listener once.
    /// </summary>
    private void AttachLogListener()
    {
        // The listener is never removed, so it stays registered for the controller's lifetime.
        if (_logListenerAttached)
            return;

        _logListenerAttached = true;
        OpenVpnServiceManager.AddLogListener(OnServiceLog);
    }

    /// <summary>
    /// Stops sampling and switches to the error or disconnected state on the matching service messages.
    /// </summary>
    private void OnServiceLog(string line)
    {
        if (string.IsNullOrEmpty(line))
            return;

        // The line must equal the message exactly, ignoring case. A line with any extra text does
        // not match.
        string upper = line.ToUpperInvariant();
        if (upper == StringDecoder2.ResolveString(1901969921))
        {
            StopTrafficSampling();
            SetState(ConnectionState2.Error);
        }
        else if (upper == StringDecoder2.ResolveString(1901969948))
        {
            StopTrafficSampling();
            SetState(ConnectionState2.Disconnected);
        }
    }

    /// <summary>
    /// After a grace period, reports an error when the service shows no received traffic.
    /// </summary>
    private async void StartWatchdog()
    {
        try
        {
            // Called from the Task.Run worker, which has no synchronization context, so execution
            // continues on the pool. As an async void method, exceptions would escape, and the
            // outer catch absorbs them.
            await Task.Delay(8000).ConfigureAwait(true);
            // Skipped if the state left Connected during the 8 s delay.
            if (_state == ConnectionState2.Connected && !_usePipeDriver)
            {
                long currentRx = 0;
                long currentTx = 0;
                try
                {
                    OpenVpnServiceManager.GetTrafficTotals(out currentRx, out currentTx);
                }
                catch 
                {
                    // If the totals cannot be read, no error is raised.
                    return;
                }
                
                // Only the receive counter is checked. Zero after 8 s means nothing arrived.
                if (currentRx <= 0)
                {
                    RaiseError(StringDecoder2.ResolveString(1901870363));
                }
            }
        }
        catch
        {
        }
    }

    // -------------------------
    //  Traffic sampling
    // -------------------------

    /// <summary>
    /// Starts the traffic monitor of the active driver; each sample updates the speed values.
    /// </summary>
    private void StartTrafficSampling()
    {
        if (_statsPolling)
            return;

        _statsPolling = true;
        // The reset makes the first sample of a new session a base, rather than a delta against
        // the previous session's counters.
        _hasBase = false;

        try
        {
            if (_usePipeDriver)
                OpenVpnRunner.StartTrafficMonitor(OnPipeStats);
            else
                OpenVpnServiceManager.StartTrafficMonitor(OnServiceStats);
        }
        catch
        {
        }
    }

    private void OnPipeStats(long sent, long received, string sentText, string receivedText)
    {
        // Both monitors report bytes sent first, then bytes received.
        UpdateTrafficFromSample(received, sent);
    }

    private void OnServiceStats(long sent, long received, string sentText, string receivedText)
    {
        // Both monitors report bytes sent first, then bytes received.
        UpdateTrafficFromSample(received, sent);
    }

    /// <summary>
    /// Stops traffic statistics sampling.
    /// </summary>
    private void StopTrafficSampling()
    {
        if (!_statsPolling)
            return;

        _statsPolling = false;

        try
        {
            if (_usePipeDriver)
                OpenVpnRunner.StopTrafficMonitor();
            else
                OpenVpnServiceManager.StopTrafficMonitor();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Forwards the cumulative counters and converts them into speed in bytes per second (download, upload).
    /// </summary>
    private void UpdateTrafficFromSample(long rx, long tx)
    {
        long now = NtpClock.GetUptimeMilliseconds();

        Action<long, long> rawDeltaHandler = _trafficTickUpdated;
        // Cumulative counters are forwarded before the base check, so the first sample is reported
        // too.
        rawDeltaHandler?.Invoke(rx, tx);

        if (!_hasBase)
        {
            _hasBase = true;
            _lastRx = rx;
            _lastTx = tx;
            _lastTs = now;

            _trafficUpdated?.Invoke(0, 0);
            return;
        }

        // Example: rx goes from 1,000,000 to 1,500,000 over 2,000 ms, so secs is 2.0 and dr is
        // 250,000 B/s.
        double secs = (now - _lastTs) / 1000.0;
        // A zero or backwards time step is treated as one second, which avoids dividing by zero or
        // by a negative number.
        if (secs <= 0) secs = 1.0;

        // A counter that drops, for example after a reset, gives a negative delta, which is
        // clamped to 0.
        long dr = (long)Math.Max(0, (rx - _lastRx) / secs);
        long dt = (long)Math.Max(0, (tx - _lastTx) / secs);

        _lastRx = rx;
        _lastTx = tx;
        _lastTs = now;

        // A local copy is taken so an unsubscribe between the null check and the call cannot null
        // it.
        Action<long, long> speedHandler = _trafficUpdated;
        speedHandler?.Invoke(dr, dt);
    }
}

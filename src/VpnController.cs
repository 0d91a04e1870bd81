/*
 * Wraps the VPN connector behind state, speed, traffic and log events. ConnectAsync starts either
 * a multi-slot connection or a single profile and sets Connecting. State then advances only
 * through status lines from the connector, handled by OnServiceLog. A Connected line starts the
 * traffic monitor, whose byte totals become per-second rates. Disconnect stops the monitor and
 * connector, ends a leftover process, and always finishes at Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed class VpnController : IVpnStatusSource
{
    private ConnectionState2 _state;
    private event Action<ConnectionState2> StateChanged;
    private event Action<long, long> SpeedChanged;
    private event Action<long, long> TrafficChanged;
    private event Action<string> LogReceived;
    private bool _logSinkRegistered;
    private bool _monitoring;
    /// <summary>
    /// This is set only by the connected status line, so a late exception in ConnectAsync does not
    /// override a live connection with Error.
    /// </summary>
    private bool _connected;
    private long _lastBytesIn;
    private long _lastBytesOut;
    private long _lastTick;
    /// <summary>
    /// When false, the next traffic sample becomes the baseline instead of producing a rate.
    /// </summary>
    private bool _hasBaseline;

    public ConnectionState2 GetState()
    {
        return _state;
    }

    private void SetStateValue(ConnectionState2 state)
    {
        _state = state;
    }

    public void SubscribeState(Action<ConnectionState2> handler)
    {
        StateChanged += handler;
    }

    public void UnsubscribeState(Action<ConnectionState2> handler)
    {
        StateChanged -= handler;
    }

    /// <summary>
    /// These subscribers receive per-second rates, not byte totals.
    /// </summary>
    public void SubscribeBytesIn(Action<long, long> handler)
    {
        SpeedChanged += handler;
    }

    public void UnsubscribeBytesIn(Action<long, long> handler)
    {
        SpeedChanged -= handler;
    }

    /// <summary>
    /// These subscribers receive cumulative byte totals.
    /// </summary>
    public void SubscribeBytesOut(Action<long, long> handler)
    {
        TrafficChanged += handler;
    }

    public void UnsubscribeBytesOut(Action<long, long> handler)
    {
        TrafficChanged -= handler;
    }

    public void SubscribeLog(Action<string> handler)
    {
        LogReceived += handler;
    }

    public void UnsubscribeLog(Action<string> handler)
    {
        LogReceived -= handler;
    }

    public Task ConnectAsync(ServerEntry2 targetServer)
    {
        return Task.Run(() =>
        {
            // This is reset so the catch below can tell whether this attempt reached Connected.
            _connected = false;
            try
            {
                ServerEntry2 server;
                // While the server manager reports connected, its slot entries are used and the
                // target argument is ignored.
                if (VpnServerManager.IsConnected())
                {
                    List<VpnConnector.ServerEntry> entries = VpnServerManager.GetSlotEntries();
                    if (entries.Count == 0)
                    {
                        RaiseLog(StringDecoder2.ResolveString(1901878762));
                        SetState(ConnectionState2.Error);
                        return;
                    }
                    EnsureLogSink();
                    SetState(ConnectionState2.Connecting);
                    VpnConnector.ConnectMultiple(entries);
                    return;
                }
                // A null target falls back to the settings' backup server; if both are null, the
                // state goes straight to Error.
                server = targetServer ?? AppSettings.GetInstance().GetBackupServer();
                if (server == null)
                {
                    SetState(ConnectionState2.Error);
                    return;
                }
                // The listener is registered before starting, so the connector's first status
                // lines are not missed.
                EnsureLogSink();
                SetState(ConnectionState2.Connecting);
                AppSettings2 profile = new AppSettings2();
                profile.SetEndpoint(server.mAddress);
                profile.SetPort(server.port);
                profile.SetApiKey(server.password);
                profile.SetToken(server.method);
                // Auto-connect is enabled only when the server's field matches the decoded value,
                // ignoring case.
                profile.SetAutoConnect(string.Equals(server.svNotEncryptSS, StringDecoder2.ResolveString(1901982674), StringComparison.OrdinalIgnoreCase));
                profile.SetLanguage(server.mCountry);
                VpnConnector.Start(profile);
            }
            catch (Exception ex)
            {
                try
                {
                    // Failures while logging are swallowed so that the state update below still
                    // runs.
                    CrashLogger.LogException(ex, StringDecoder2.ResolveString(1901870115), false);
                }
                catch
                {
                }
                if (!_connected)
                {
                    SetState(ConnectionState2.Error);
                }
            }
        });
    }

    public Task DisconnectAsync()
    {
        return Task.Run(new Action(Disconnect));
    }

    private void EnsureLogSink()
    {
        // The flag keeps the listener from being added again on each connect, which would
        // duplicate every state change.
        if (_logSinkRegistered)
        {
            return;
        }
        _logSinkRegistered = true;
        VpnConnector.AddStatusListener(new Action<string>(OnServiceLog));
    }

    private void OnServiceLog(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return;
        }
        // Lines are compared without regard to case against four fixed markers; any other line is
        // ignored.
        string upper = line.ToUpperInvariant();
        if (upper == StringDecoder2.ResolveString(1901970067))
        {
            SetState(ConnectionState2.Connecting);
        }
        else if (upper == StringDecoder2.ResolveString(1901970161))
        {
            _connected = true;
            SetState(ConnectionState2.Connected);
            StartMonitor();
        }
        else if (upper == StringDecoder2.ResolveString(1901969921))
        {
            StopMonitor();
            SetState(ConnectionState2.Error);
        }
        else if (upper == StringDecoder2.ResolveString(1901969948))
        {
            StopMonitor();
            SetState(ConnectionState2.Disconnected);
        }
    }

    private void StartMonitor()
    {
        // A repeated Connected line does not start a second monitor.
        if (_monitoring)
        {
            return;
        }
        _monitoring = true;
        // Clearing the baseline stops the first sample after a reconnect from being measured
        // against old totals.
        _hasBaseline = false;
        try
        {
            VpnConnector.StartTrafficMonitor(VpnConnector.GetAdapterName(), new Action<long, long, string, string>(OnTraffic));
        }
        catch
        {
        }
    }

    private void StopMonitor()
    {
        if (!_monitoring)
        {
            return;
        }
        _monitoring = false;
        try
        {
            VpnConnector.StopTrafficMonitor();
        }
        catch
        {
        }
    }

    private void OnTrafficTotals(long bytesIn, long bytesOut)
    {
        long now = NtpClock.GetUptimeMilliseconds();
        // Totals are published before the baseline check, so the first sample reports totals along
        // with zero rates.
        TrafficChanged?.Invoke(bytesIn, bytesOut);
        if (!_hasBaseline)
        {
            _hasBaseline = true;
            _lastBytesIn = bytesIn;
            _lastBytesOut = bytesOut;
            _lastTick = now;
            SpeedChanged?.Invoke(0L, 0L);
            return;
        }
        // Rate is the byte delta over elapsed seconds; for example, 1,500,000 more bytes in 3000
        // ms gives 500,000 bytes per second.
        double seconds = (now - _lastTick) / 1000d;
        // A zero or backward interval is treated as one second, which avoids division by zero.
        if (seconds <= 0d)
        {
            seconds = 1d;
        }
        // Falling totals, such as a counter reset, clamp to zero instead of going negative.
        long inRate = (long)Math.Max(0d, (bytesIn - _lastBytesIn) / seconds);
        long outRate = (long)Math.Max(0d, (bytesOut - _lastBytesOut) / seconds);
        _lastBytesIn = bytesIn;
        _lastBytesOut = bytesOut;
        _lastTick = now;
        SpeedChanged?.Invoke(inRate, outRate);
    }

    /// <summary>
    /// The stored state is updated before handlers run, so a handler calling GetState sees the new
    /// value.
    /// </summary>
    private void SetState(ConnectionState2 state)
    {
        SetStateValue(state);
        StateChanged?.Invoke(state);
    }

    private void RaiseLog(string message)
    {
        LogReceived?.Invoke(message);
    }

    private void Disconnect()
    {
        // The monitor is stopped first so no traffic callbacks arrive after the connector has been
        // stopped.
        SetState(ConnectionState2.Disconnecting);
        StopMonitor();
        try
        {
            VpnConnector.Stop();
        }
        catch
        {
        }
        try
        {
            // The process is matched by the file name without its extension and is ended only if
            // it is running.
            string processName = Path.GetFileNameWithoutExtension(StringDecoder2.ResolveString(1901899226));
            if (Process.GetProcessesByName(processName).Length != 0)
            {
                ProgramHelpers.KillProcessByPath(StringDecoder2.ResolveString(1901899226));
                // After a 300 ms wait the process list is checked again, and if the process still
                // exists a message is logged.
                Thread.Sleep(300);
                if (Process.GetProcessesByName(processName).Length != 0)
                {
                    RaiseLog(StringDecoder2.ResolveString(1901870155));
                }
            }
        }
        catch
        {
        }
        // This runs even when every step above failed, because their exceptions are swallowed.
        SetState(ConnectionState2.Disconnected);
    }

    private void OnTraffic(long bytesIn, long bytesOut, string first, string second)
    {
        // The connector's two string arguments are not used.
        OnTrafficTotals(bytesIn, bytesOut);
    }
}

/*
 * Starts an external tunnel executable and passes it a generated configuration over standard
 * input. It reports success only after a named network adapter comes up with an IPv4 address and
 * one of three probe hosts answers on TCP port 443. StartTunnel stops any earlier process,
 * resolves the endpoint to IPv4 and calls BuildRunCommand, which uses AppendAddressList and
 * JsonQuote; it then runs the two wait loops and calls StopProcess on failure. The running Process
 * sits in a static field guarded by syncRoot, so StopProcess can take and clear it from any
 * thread. A separate timer reads the adapter's IPv4 byte counters each second and hands running
 * totals to a callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// All state is static, so only one tunnel process and one traffic timer exist per application
/// domain.
/// </summary>
internal static class OpenVpnRunner
{
    /// <summary>
    /// Set only after the process has started and its input was written; StopProcess swaps it out
    /// under syncRoot, so a second caller finds null and returns.
    /// </summary>
    private static Process tunnelProcess;
    /// <summary>
    /// Replaced on each StartTrafficMonitor call and null when no monitor runs.
    /// </summary>
    private static Timer trafficTimer;

    /// <summary>
    /// Adapter counter values read at the previous tick; each tick adds only the difference from
    /// these to the totals.
    /// </summary>
    private static long lastBytesSent;
    private static long lastBytesReceived;
    /// <summary>
    /// Running totals since the current monitor started; a new monitor resets them to zero.
    /// </summary>
    private static long totalBytesSent;
    private static long totalBytesReceived;
    /// <summary>
    /// Guards only tunnelProcess; the traffic fields are not accessed under it.
    /// </summary>
    private static readonly object syncRoot = new object();

    // ---------- Start / Stop ----------

    public static bool StartTunnel(OpenVpnServiceManager.VpnProfile profile, OpenVpnServiceManager.PackageInfo package, OpenVpnServiceManager.ConfigOptions options)
    {
        if (profile == null || package == null) return false;
        if (options == null) options = new OpenVpnServiceManager.ConfigOptions();

        // Any earlier tunnel and its traffic monitor are stopped before the service manager is
        // disconnected, so only one process runs at a time; a failing disconnect is ignored.
        StopProcess();

        try { OpenVpnServiceManager.Disconnect(); } catch { }

        string workDir;
        // The executable lives in one of two subfolders of the install directory, chosen by
        // whether this process is 64-bit; if the file is absent the start fails without launching
        // anything.
        string subDir = Environment.Is64BitProcess ? StringDecoder2.ResolveString(1901899212) : StringDecoder2.ResolveString(1901899190);
        workDir = Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), subDir);
        string exePath = Path.Combine(workDir, StringDecoder2.ResolveString(1901899226));
        if (!File.Exists(exePath)) return false;

        // ConfigFile holds the endpoint as a host with an optional port after the last colon. For
        // example a value ending in ":443" gives port 443; with no colon, a colon in first
        // position, or a port that is not a positive integer, the port stays 51820.
        string host = profile.ConfigFile ?? string.Empty;
        int port = 51820;
        int colon = host.LastIndexOf(':');
        if (colon > 0)
        {
            string portText = host.Substring(colon + 1);
            host = host.Substring(0, colon);
            if (int.TryParse(portText, out int parsedPort) && parsedPort > 0) port = parsedPort;
        }
        // Only an IPv4 endpoint is accepted; an unresolvable host ends the start before any
        // process is launched.
        string endpointIp = ResolveHostToIpv4(host);
        if (string.IsNullOrEmpty(endpointIp)) return false;

        string command;
        // A template or settings error while building the command text counts as a failed start.
        try { command = BuildRunCommand(package, options, endpointIp, port); }
        catch { return false; }

        // All three standard streams are redirected: input carries the command text, and output
        // and error are read asynchronously by the handlers below.
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = StringDecoder2.ResolveString(1901899102),
            WorkingDirectory = workDir,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };

        var process = new Process { StartInfo = startInfo };
        process.ErrorDataReceived += (sender, args) => { if (args.Data != null) { _ = args.Data; } };
        process.OutputDataReceived += (sender, args) => { };

        try
        {
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Closing standard input after writing marks the end of the command text for the
            // child.
            process.StandardInput.Write(command);
            process.StandardInput.Close();
        }
        catch
        {
            // The half-started process is killed and disposed here because it was never stored in
            // tunnelProcess, so StopProcess could not reach it.
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { process.Dispose(); } catch { }
            return false;
        }

        // Stored before the waits so that StopProcess, called when a wait fails, can find and kill
        // it.
        lock (syncRoot)
        {
            tunnelProcess = process;
        }

        // The adapter must come up within 7 seconds and then traffic must get through within 15
        // seconds; a timeout or the child exiting stops the process and reports failure.
        if (!WaitTunReady(process, 7000)) { StopProcess(); return false; }
        if (!WaitHandshakeReady(process, 15000)) { StopProcess(); return false; }

        return true;
    }

    public static void StopProcess()
    {
        // The traffic timer is disposed first, even when no process is stored.
        StopTrafficMonitor();

        Process process;
        // Taking and clearing the field in one locked step means concurrent callers never kill or
        // dispose the same process twice.
        lock (syncRoot) { process = tunnelProcess; tunnelProcess = null; }
        if (process == null) return;

        try
        {
            // Kill is followed by a wait of up to 2 seconds; exceptions from a process that is
            // already exiting are swallowed.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(2000);
            }
        }
        catch { }
        try { process.Dispose(); } catch { }
        // After each stop of a stored process an adapter repair is scheduled with an argument of
        // 200; its failure is ignored.
        try { TapAdapterRepair.ScheduleRepair(200); } catch { }
    }

    // ---------- Helpers ----------

    private static string BuildRunCommand(OpenVpnServiceManager.PackageInfo package, OpenVpnServiceManager.ConfigOptions options, string endpointIp, int port)
    {
        // Template entries are rendered first into a UTF-8 buffer without a byte order mark, with
        // each value passed through JsonQuote; any failure leaves the entries empty instead of
        // failing the build.
        ConfigTemplate template = ConfigTemplate.GetCurrent();
        string trailer = template.GetCipherName();
        string entries = string.Empty;
        try
        {
            using (var buffer = new MemoryStream())
            {
                using (var writer = new StreamWriter(buffer, new UTF8Encoding(false), 1024, true))
                {
                    template.WriteTo(writer, (target, value) => target.Write(JsonQuote(value)));
                    writer.Flush();
                }
                entries = Encoding.UTF8.GetString(buffer.ToArray());
            }
        }
        catch
        {
            entries = string.Empty;
        }

        // Non-positive options fall back to defaults of MTU 1408 and keep-alive 25. For example an
        // MTU of 0 writes 1408, while 1280 is written unchanged.
        int mtu = options.MtuSize > 0 ? options.MtuSize : 1408;
        int keepAlive = options.KeepAliveInterval > 0 ? options.KeepAliveInterval : 25;

        var json = new StringBuilder(2048);
        // Fixed fragments from the string table are interleaved with quoted values, and the order
        // of appends is the order in the output, so a new field must go between the right
        // fragments.
        json.Append(StringDecoder2.ResolveString(1901863703));
        json.Append(StringDecoder2.ResolveString(1901863751));
        json.Append(StringDecoder2.ResolveString(1901863076)).Append(mtu);
        json.Append(StringDecoder2.ResolveString(1901863152));
        // The package's comma-separated Publisher value becomes the list closed by the bracket
        // below.
        AppendAddressList(json, package.Publisher);
        json.Append(']');
        json.Append(StringDecoder2.ResolveString(1901862917)).Append(JsonQuote((package.Title ?? string.Empty).Trim()));
        json.Append(StringDecoder2.ResolveString(1901862959)).Append(JsonQuote(endpointIp));
        json.Append(StringDecoder2.ResolveString(1901862987)).Append(port);
        json.Append(StringDecoder2.ResolveString(1901862980)).Append(JsonQuote((package.Version ?? string.Empty).Trim()));
        // The legacy title field is written only when it has non-blank text.
        if (!string.IsNullOrWhiteSpace(package.LegacyTitle)) { json.Append(StringDecoder2.ResolveString(1901863023)).Append(JsonQuote(package.LegacyTitle.Trim())); }
        json.Append(StringDecoder2.ResolveString(1901863030)).Append(keepAlive);
        json.Append(StringDecoder2.ResolveString(1901863370));
        // This block repeats the endpoint IP with the same suffix that AppendAddressList adds to
        // addresses without a colon, plus a fixed 1380. It also uses the same adapter name string
        // that WaitTunReady and StartTrafficMonitor look for.
        json.Append(StringDecoder2.ResolveString(1901863366))
            .Append(StringDecoder2.ResolveString(1901898996))
            .Append(StringDecoder2.ResolveString(1901863172))
            .Append(StringDecoder2.ResolveString(1901863215))
            .Append(StringDecoder2.ResolveString(1901863219))
            .Append(JsonQuote(endpointIp + StringDecoder2.ResolveString(1901864585)))
            .Append(StringDecoder2.ResolveString(1901864583))
            .Append(1380)
            .Append(StringDecoder2.ResolveString(1901893203));
        json.Append(StringDecoder2.ResolveString(1901864615));
        json.Append(StringDecoder2.ResolveString(1901864681));
        // Rendered template entries are inserted as they are, since their values were already
        // quoted; the template's cipher name follows between two closing fragments.
        json.Append(entries);
        json.Append(StringDecoder2.ResolveString(1901864484)).Append(trailer).Append(StringDecoder2.ResolveString(1901864522));
        return json.ToString();
    }

    private static void AppendAddressList(StringBuilder json, string addresses)
    {
        // Each comma-separated entry is trimmed and empty ones are skipped. An entry without '/'
        // gets a suffix, one kind if it contains ':' and another if not. For example "a, ,b"
        // produces two quoted entries separated by one comma.
        string[] parts = (addresses ?? string.Empty).Split(new char[] { ',' });
        bool first = true;
        foreach (string part in parts)
        {
            string address = part.Trim();
            if (address.Length == 0) continue;
            if (address.IndexOf('/') < 0)
            {
                address += address.IndexOf(':') >= 0 ? StringDecoder2.ResolveString(1901864547) : StringDecoder2.ResolveString(1901864585);
            }
            if (!first) json.Append(',');
            json.Append(JsonQuote(address));
            first = false;
        }
        // When no entry survived, a single fixed fallback value is written, so the list is never
        // empty.
        if (first) json.Append(JsonQuote(StringDecoder2.ResolveString(1901864568)));
    }

    private static string JsonQuote(string value)
    {
        // Null is treated as empty and gives a bare pair of quotes. Double quote, backslash,
        // newline, carriage return and tab are replaced by looked-up escape strings. Any other
        // character below 0x20 becomes a looked-up prefix followed by its code in a looked-up
        // number format, and all other characters pass through unchanged.
        if (value == null) value = string.Empty;
        var quoted = new StringBuilder(value.Length + 2);
        quoted.Append('"');
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '"': quoted.Append(StringDecoder2.ResolveString(1901982173)); break;
                case '\\': quoted.Append(StringDecoder2.ResolveString(1901982150)); break;
                case '\n': quoted.Append(StringDecoder2.ResolveString(1901889333)); break;
                case '\r': quoted.Append(StringDecoder2.ResolveString(1901889356)); break;
                case '\t': quoted.Append(StringDecoder2.ResolveString(1901889371)); break;
                default:
                    if (ch < 0x20) quoted.Append(StringDecoder2.ResolveString(1901889376)).Append(((int)ch).ToString(StringDecoder2.ResolveString(1901864846)));
                    else quoted.Append(ch);
                    break;
            }
        }
        quoted.Append('"');
        return quoted.ToString();
    }

    private static string ResolveHostToIpv4(string host)
    {
        // Blank input gives null. An IPv4 literal is returned in normalized form without DNS.
        // Anything else, including an IPv6 literal, goes to DNS and the first IPv4 result wins; a
        // lookup failure or no IPv4 result gives null.
        if (string.IsNullOrWhiteSpace(host)) return null;
        host = host.Trim();

        if (IPAddress.TryParse(host, out IPAddress parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
        {
            return parsed.ToString();
        }
        try
        {
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
            }
        }
        catch { }
        return null;
    }

    private static bool WaitTunReady(Process process, int timeoutMs)
    {
        // Polls every 150 ms until timeoutMs elapses and returns false early once the child
        // process has exited.
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            try { if (process != null && process.HasExited) return false; } catch { }

            bool ready = false;
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only a case-insensitive name match that reports Up is checked. It counts as
                    // ready once it has an IPv4 unicast address that does not start with a
                    // looked-up prefix.
                    if (!adapter.Name.Equals(StringDecoder2.ResolveString(1901898996), StringComparison.OrdinalIgnoreCase)) continue;
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;

                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    if (properties != null)
                    {
                        foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                        {
                            if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            string text = unicast.Address.ToString();
                            if (!string.IsNullOrEmpty(text) && !text.StartsWith(StringDecoder2.ResolveString(1901920956))) { ready = true; break; }
                        }
                    }
                    if (ready) break;
                }
            }
            catch { }

            if (ready) return true;
            Thread.Sleep(150);
        }
        return false;
    }

    private static bool WaitHandshakeReady(Process process, int timeoutMs)
    {
        // Readiness here means one of three probe hosts accepts a TCP connection on port 443. Each
        // host gets 800 ms, so one round can take 2.4 s plus a 400 ms pause, and the loop can
        // overrun timeoutMs by about that much because elapsed time is checked only between
        // rounds.
        string[] probeHosts = { StringDecoder2.ResolveString(1901978964), StringDecoder2.ResolveString(1901978970), StringDecoder2.ResolveString(1901978982) };
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            try { if (process != null && process.HasExited) return false; } catch { }

            foreach (string probeHost in probeHosts)
            {
                if (TcpReachable(probeHost, 443, 800)) return true;
            }
            Thread.Sleep(400);
        }
        return false;
    }

    private static bool TcpReachable(string host, int port, int timeoutMs)
    {
        Socket socket = null;
        try
        {
            // The socket is IPv4-only, so a host name must resolve to IPv4 to connect. Connected
            // is checked after the wait because the handle is also signalled when the attempt
            // fails, and the socket is closed in every case.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult result = socket.BeginConnect(host, port, null, null);
            if (result.AsyncWaitHandle.WaitOne(timeoutMs) && socket.Connected)
            {
                socket.EndConnect(result);
                return true;
            }
            return false;
        }
        catch { return false; }
        finally { try { if (socket != null) socket.Close(); } catch { } }
    }

    // ---------- Traffic monitoring ----------

    public static void StartTrafficMonitor(Action<long, long, string, string> onTrafficUpdate)
    {
        Action<long, long, string, string> callback = onTrafficUpdate;
        // Any running timer is replaced before a new one is set up.
        StopTrafficMonitor();

        NetworkInterface adapter = null;
        // The adapter is looked up at most 8 times, 150 ms apart, which is about 1.2 s in all. If
        // it never appears, no timer is started and the callback is never called.
        for (int attempt = 0; attempt < 8 && adapter == null; attempt++)
        {
            try
            {
                foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (candidate.Name.Equals(StringDecoder2.ResolveString(1901898996), StringComparison.OrdinalIgnoreCase)) { adapter = candidate; break; }
                }
            }
            catch { }
            if (adapter == null) Thread.Sleep(150);
        }
        if (adapter == null) return;

        try
        {
            // Current counters become the baseline and totals restart at zero, so reported totals
            // cover only this monitoring session; if reading them fails, no timer is started.
            IPv4InterfaceStatistics stats = adapter.GetIPv4Statistics();
            lastBytesSent = stats.BytesSent;
            lastBytesReceived = stats.BytesReceived;
            totalBytesSent = 0;
            totalBytesReceived = 0;
        }
        catch { return; }

        // The first tick comes after 1 s, then one every second. Each tick adds the counter
        // difference since the previous tick, and a negative difference, as after a counter reset,
        // counts as 0. For example a baseline of 1000 sent and a current 1500 adds 500. The
        // callback gets both totals in bytes and as formatted strings; exceptions inside a tick
        // are swallowed, so the timer keeps running.
        trafficTimer = new Timer(_ =>
        {
            try
            {
                IPv4InterfaceStatistics current = adapter.GetIPv4Statistics();
                long sent = current.BytesSent - lastBytesSent; if (sent < 0) sent = 0;
                long received = current.BytesReceived - lastBytesReceived; if (received < 0) received = 0;
                totalBytesSent += sent;
                totalBytesReceived += received;
                lastBytesSent = current.BytesSent;
                lastBytesReceived = current.BytesReceived;

                callback?.Invoke(totalBytesSent, totalBytesReceived, ProgramHelpers.FormatByteSize(totalBytesSent), ProgramHelpers.FormatByteSize(totalBytesReceived));
            }
            catch { }
        }, null, 1000, 1000);
    }

    public static void StopTrafficMonitor()
    {
        // The field is cleared before disposal so a later call sees no timer; disposal errors are
        // ignored.
        Timer timer = trafficTimer;
        trafficTimer = null;
        if (timer != null)
        {
            try { timer.Dispose(); } catch { }
        }
    }
}

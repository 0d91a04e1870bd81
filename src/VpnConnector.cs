/*
 * Launches the OpenVPN executable as a hidden child process, writes a generated configuration to
 * its standard input, and then decides whether the tunnel came up. There are three entry paths.
 * Connect builds the config from an explicit server and credentials. Start uses one AppSettings2
 * profile whose payload SecureCipher.DecryptAndDeliver supplies. ConnectMultiple uses up to three
 * slotted profiles. Each path resets the shared timing and stderr buffer, starts the process,
 * writes the config, and waits for the adapter named by GetAdapterName. Start and ConnectMultiple
 * then verify reachability or routes before marking Connected and arming a five-second health
 * timer. All state is static, so one tunnel is tracked at a time, and Stop tears down the process
 * and both timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OpenVPNUtils;
using OpenVPNUtils.States;

internal static class VpnConnector
{
    private static IStatusReporter statusReporter;
    /// <summary>
    /// Once-a-second timer created by StartTrafficMonitor to sample the adapter's byte counters.
    /// StopTrafficMonitor disposes it and clears the field, and Stop calls that on every run.
    /// </summary>
    private static Timer trafficTimer;
    /// <summary>
    /// Timer that runs OnHealthTick every five seconds. StartHealthTimer disposes any previous
    /// instance first, so starting it through that method never leaves two armed.
    /// </summary>
    private static Timer healthTimer;
    /// <summary>
    /// Uptime in milliseconds at which the current attempt began. LogStep, OnConnected and
    /// DumpFailureDiagnostics all measure elapsed time from it, so every entry path resets it
    /// before its first step.
    /// </summary>
    private static long startTicks;
    /// <summary>
    /// Uptime of the most recent LogStep call, so each step can report the interval since the step
    /// before it as well as since startTicks.
    /// </summary>
    private static long lastStepTicks;
    /// <summary>
    /// Multicast list of status listeners. It is changed only by the compare-exchange loops in
    /// AddStatusListener and RemoveStatusListener, and it is invoked through NotifyStatus.
    /// </summary>
    private static Action<string> statusChanged;
    /// <summary>
    /// The running OpenVPN process, or null when none is tracked. Connect and Stop swap it under
    /// processLock. Other readers copy it into a local before checking it, because Stop can set it
    /// to null from another thread, such as the health timer.
    /// </summary>
    private static Process openVpnProcess = null;
    private static readonly object processLock = new object();
    /// <summary>
    /// Most recent non-empty stderr lines from the child, kept as a FIFO. OnErrorData holds it to
    /// 50 entries. Reads and writes go through errorLinesLock because the stderr callback runs on a
    /// different thread from the diagnostics that read it.
    /// </summary>
    private static readonly Queue<string> errorLines = new Queue<string>(50);
    private static readonly object errorLinesLock = new object();
    /// <summary>
    /// Raw adapter counters from the previous sample. The traffic timer subtracts them from the
    /// next reading to get per-second deltas.
    /// </summary>
    private static long lastBytesSent = 0L;
    private static long lastBytesReceived = 0L;
    /// <summary>
    /// Running totals since StartTrafficMonitor last reset them to zero. They are built only from
    /// non-negative deltas, so they never decrease while one monitor runs.
    /// </summary>
    private static long totalBytesSent = 0L;
    private static long totalBytesReceived = 0L;

    /// <summary>
    /// Connects synchronously from explicit values and throws on failure. That covers bad
    /// arguments, a missing executable, a failed process start, a failed config write, or an
    /// adapter that does not come up within 7000 ms. In the last two cases the child is killed and
    /// the field cleared before the exception leaves. This path runs no reachability check and sets
    /// no connection state; success shows only as a log line and a started health timer.
    /// </summary>
    public static void Connect(string server, string username, string password, ConfigTemplate template)
    {
        // Server and username must be non-empty. Password is not checked here because
        // WriteSettings writes a different fragment when it is null or empty.
        if (string.IsNullOrEmpty(server)) throw new ArgumentException(StringDecoder2.ResolveString(1901898785), StringDecoder2.ResolveString(1901898844));
        if (string.IsNullOrEmpty(username)) throw new ArgumentException(StringDecoder2.ResolveString(1901898857), StringDecoder2.ResolveString(1901899138));
        if (template == null) throw new ArgumentNullException(StringDecoder2.ResolveString(1901899167));

        // BƯỚC 1: Dừng processes cũ để đảm bảo không conflict
        try { Stop(); } catch { }

        // Passes 1500 to TapAdapterRepair.WaitForRepair after Stop has run. Stop is the method
        // that calls TapAdapterRepair.ScheduleRepair(200) after killing a live process, so that
        // request comes before this wait.
        TapAdapterRepair.WaitForRepair(1500);

        // BƯỚC 3: Reset tracking và clear log buffer
        startTicks = NtpClock.GetUptimeMilliseconds();
        // Setting lastStepTicks equal to startTicks makes the first LogStep of this attempt report
        // the same value for both the step interval and the total.
        lastStepTicks = startTicks;
        // Clears the buffer under its lock so stderr lines from an earlier attempt do not appear
        // in this attempt's diagnostics or timeout message.
        lock (errorLinesLock) { errorLines.Clear(); }

        LogStep(StringDecoder2.ResolveString(1901899156));

        // Picks the subdirectory from this process's bitness, so a 32-bit build launches the
        // binary from one folder and a 64-bit build from the other.
        string platformDir = Environment.Is64BitProcess ? StringDecoder2.ResolveString(1901899212) : StringDecoder2.ResolveString(1901899190);
        string directoryName = Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), platformDir);
        string executable = Path.Combine(directoryName, StringDecoder2.ResolveString(1901899226));

        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(StringDecoder2.ResolveString(1901899245), executable);
        }

        // Prepends the OpenVPN directory and a separator string to a variable in this process's
        // environment. With UseShellExecute false, the child started below inherits that
        // environment, so it sees this directory first.
        Environment.SetEnvironmentVariable(StringDecoder2.ResolveString(1901899052), directoryName + StringDecoder2.ResolveString(1901984018) + Environment.GetEnvironmentVariable(StringDecoder2.ResolveString(1901899052)));

        LogStep(StringDecoder2.ResolveString(1901899065));

        // BƯỚC 5: Tạo và start OpenVPN process
        Process process = null;
        try
        {
            // The Process is kept in a local and copied into openVpnProcess only after it has
            // started and its reads have begun. A failure in between therefore never leaves a
            // half-started process in the shared field.
            process = new Process();
            process.StartInfo.FileName = executable;
            process.StartInfo.Arguments = StringDecoder2.ResolveString(1901899102);
            process.StartInfo.WorkingDirectory = directoryName;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            // All three streams are redirected. Stdin carries the generated configuration. Stdout
            // and stderr are read asynchronously below, so the child does not block on a full
            // pipe.
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            // Register handlers TRƯỚC khi Start để không miss output
            process.OutputDataReceived += OnOutputIgnored;
            process.ErrorDataReceived += OnErrorData;

            process.Start();

            // Async capture output
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            lock (processLock) { openVpnProcess = process; }
        }
        catch (Exception ex)
        {
            // Any failure while building or starting the process disposes the partly built object
            // and wraps the original exception, keeping it as the inner exception.
            try { process?.Dispose(); } catch { }
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901899107) + ex.Message, ex);
        }

        LogStep(StringDecoder2.ResolveString(1901892282));

        try
        {
            // The config is written exactly once. WriteConfig closes stdin afterwards, so the
            // child gets no further input from this program.
            WriteConfig(process, server, username, password, template);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, StringDecoder2.ResolveString(1901892312) + ex.Message);

            // On a write failure the child is killed and the shared field cleared before
            // rethrowing, so Stop later finds nothing to tear down.
            try { process.Kill(); } catch { }
            lock (processLock) { openVpnProcess = null; }
            throw;
        }

        // BƯỚC 7: Wait cho virtual WAN adapter xuất hiện
        LogStep(StringDecoder2.ResolveString(1901892117));

        // Polls for up to 7000 ms for the named adapter to be Up with a usable IPv4 address; see
        // WaitForAdapter.
        bool Success = WaitForAdapter(7000);

        LogStep(StringDecoder2.ResolveString(1901892148) + Success.ToString());

        if (!Success)
        {
            // Log captured output để debug
            string errorOutput = GetRecentErrorOutput();
            // Before failing, logs the stderr lines buffered so far, or a placeholder when there
            // are none, so the reason for the timeout is recorded.
            Log(LogType.Error, StringDecoder2.ResolveString(1901892201) + errorOutput);

            // Kill process vì adapter không xuất hiện
            try { process.Kill(); } catch { }

            lock (processLock) { openVpnProcess = null; }
            // The timeout message embeds the same 7000 ms limit that was passed to WaitForAdapter.
            // Change both together.
            throw new TimeoutException(StringDecoder2.ResolveString(1901892578) + 7000.ToString() + StringDecoder2.ResolveString(1901964859));
        }

        // Any exception from starting the health timer is ignored, so a tunnel that came up is not
        // reported as failed just because monitoring could not start.
        try { StartHealthTimer(); } catch (Exception) { }

        Log(LogType.Info, StringDecoder2.ResolveString(1901892397));
    }

    public static void Disconnect()
    {
        Stop();
    }

    /// <summary>
    /// Renders the complete config into a memory buffer, writes it to the child's stdin in one
    /// call, flushes, and closes stdin, which ends input for the child. The finally block zeroes
    /// the buffer's whole backing array, which can be longer than Length. That array holds the
    /// rendered username and password.
    /// </summary>
    private static void WriteConfig(Process process, string server, string username, string password, ConfigTemplate template)
    {
        MemoryStream buffer = null;
        byte[] bytes = null;
        try
        {
            buffer = new MemoryStream(2048);
            // UTF-8 without a byte-order mark, so no BOM bytes come before the first config text.
            // leaveOpen keeps buffer usable after the writer is disposed.
            StreamWriter writer = new StreamWriter(buffer, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 2048, leaveOpen: true);
            try
            {
                WriteSettings(writer, server, username, password, template);
                writer.Flush();
            }
            finally
            {
                // Disposing the writer flushes any remaining characters. Because of leaveOpen,
                // buffer stays open for GetBuffer.
                writer.Dispose();
            }
            // GetBuffer returns the stream's internal array without copying. Only the first Length
            // bytes are rendered text, and only those are written; the finally block clears the
            // whole array.
            bytes = buffer.GetBuffer();
            int length = (int)buffer.Length;
            Stream input = process.StandardInput.BaseStream;
            input.Write(bytes, 0, length);
            input.Flush();
            // Closing stdin is final for this process. A second config cannot be written to the
            // same child afterwards.
            process.StandardInput.Close();
        }
        finally
        {
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
            if (buffer != null)
            {
                try
                {
                    buffer.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Writes the Connect-path config as a fixed sequence of resolved fragments. The sequence is:
    /// the escaped username, a driver name chosen by Windows version, the value 1420, the quoted
    /// server, then a quoted password block or, when the password is empty, an alternative
    /// fragment, then the template's own section and its cipher name. The call order is the text
    /// layout, so moving any call changes the config the child reads.
    /// </summary>
    private static void WriteSettings(StreamWriter v4, string server, string username, string password, ConfigTemplate template)
    {
        v4.Write(StringDecoder2.ResolveString(1901892460));
        v4.Write(StringDecoder2.ResolveString(1901891747));
        v4.Write(StringDecoder2.ResolveString(1901891773));
        v4.Write(StringDecoder2.ResolveString(1901891830));
        v4.Write(StringDecoder2.ResolveString(1901891612));
        WindowsVersion tag8 = WindowsVersionInfo.GetWindowsVersion();
        // Only WindowsServer2012 and WindowsServer2012R2 select the first driver string and log an
        // info line. Every other version uses the second string.
        bool flag7 = tag8 == WindowsVersion.WindowsServer2012 || tag8 == WindowsVersion.WindowsServer2012R2;
        string var9 = flag7 ? StringDecoder2.ResolveString(1901891622) : StringDecoder2.ResolveString(1901891627);
        if (flag7)
        {
            LogBuffer.Write(LogType.Info, StringDecoder2.ResolveString(1901891633));
        }
        v4.Write(StringDecoder2.ResolveString(1901891910));
        v4.Write(StringDecoder2.ResolveString(1901891946));
        v4.Write(StringDecoder2.ResolveString(1901891966));
        v4.Write(StringDecoder2.ResolveString(1901893248));
        v4.Write(StringDecoder2.ResolveString(1901893287));
        v4.Write(StringDecoder2.ResolveString(1901893316));
        v4.Write(StringDecoder2.ResolveString(1901893347));
        v4.Write(StringDecoder2.ResolveString(1901893135));
        // The username is escaped but not wrapped in the quote marks that WriteQuoted adds. A null
        // username writes nothing at all.
        WriteEscaped(v4, username?.ToCharArray());
        v4.Write(StringDecoder2.ResolveString(1901893166));
        v4.Write(StringDecoder2.ResolveString(1901893177) + var9 + StringDecoder2.ResolveString(1901893193));
        v4.Write(StringDecoder2.ResolveString(1901893184) + 1420.ToString());
        v4.Write(StringDecoder2.ResolveString(1901893203));
        v4.Write(StringDecoder2.ResolveString(1901893225));
        v4.Write(StringDecoder2.ResolveString(1901893245));
        WriteQuoted(v4, server);
        v4.Write(StringDecoder2.ResolveString(1901891612));

        // A null or empty password writes only the alternative fragment, so no empty quoted value
        // is emitted.
        if (!string.IsNullOrEmpty(password))
        {
            v4.Write(StringDecoder2.ResolveString(1901893541));
            WriteQuoted(v4, password);
            v4.Write(StringDecoder2.ResolveString(1901977918));
        }
        else
        {
            v4.Write(StringDecoder2.ResolveString(1901893613));
        }

        v4.Write(StringDecoder2.ResolveString(1901893382));
        // The cipher name is read from the template once, before template.WriteTo runs, and
        // written after the template's section.
        string tag9 = template.GetCipherName();
        v4.Write(StringDecoder2.ResolveString(1901893405));
        v4.Write(StringDecoder2.ResolveString(1901893421));
        v4.Write(StringDecoder2.ResolveString(1901893437));
        // Passing WriteQuoted lets the template quote and escape its values with the same rules
        // this method uses for server and password.
        template.WriteTo(v4, WriteQuoted);
        v4.Write(StringDecoder2.ResolveString(1901893382));
        v4.Write(StringDecoder2.ResolveString(1901893461));
        v4.Write(StringDecoder2.ResolveString(1901892745) + tag9 + StringDecoder2.ResolveString(1901982134));
        v4.Write(StringDecoder2.ResolveString(1901977918));
        v4.Write(StringDecoder2.ResolveString(1901977918));
    }

    /// <summary>
    /// Polls every 150 ms until timeoutMs elapses. It looks for an adapter whose name matches
    /// GetAdapterName case-insensitively, that is Up, and that holds a non-empty IPv4 address not
    /// starting with a fixed prefix. Enumeration errors are swallowed and the next pass retries.
    /// With 7000 ms, passes start at 0, 150 and so on up to about 6900 ms, roughly 47 in total,
    /// fewer if enumeration itself is slow.
    /// </summary>
    private static bool WaitForAdapter(int timeoutMs)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(adapter.Name, GetAdapterName(), StringComparison.OrdinalIgnoreCase) && adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        if (properties != null)
                        {
                            foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                            {
                                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    string text = address.Address.ToString();
                                    // An IPv4 address that starts with the fixed prefix does not
                                    // count. An adapter holding only such addresses keeps the loop
                                    // waiting until timeout.
                                    if (!string.IsNullOrEmpty(text) && !text.StartsWith(StringDecoder2.ResolveString(1901920956)))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            Thread.Sleep(150);
        }
        return false;
    }

    /// <summary>
    /// Joins a snapshot of the buffered stderr lines with a separator, or returns a placeholder
    /// when none were captured. The lock keeps OnErrorData from changing the queue while ToArray
    /// copies it.
    /// </summary>
    private static string GetRecentErrorOutput()
    {
        lock (errorLinesLock)
        {
            if (errorLines.Count == 0)
            {
                return StringDecoder2.ResolveString(1901892761);
            }
            return string.Join(StringDecoder2.ResolveString(1901978033), errorLines.ToArray());
        }
    }

    /// <summary>
    /// Fixed adapter name used by every wait, probe, monitor and diagnostic here. Changing it
    /// changes which interface all of them inspect.
    /// </summary>
    public static string GetAdapterName()
    {
        return StringDecoder2.ResolveString(1901898996);
    }

    /// <summary>
    /// Logs a step name with two intervals: milliseconds since the previous step and since
    /// startTicks. It then moves lastStepTicks forward. Example: startTicks 1000, previous step at
    /// 1200, now 1500 gives 300 and 500, and the next step measures from 1500.
    /// </summary>
    private static void LogStep(string step)
    {
        long now = NtpClock.GetUptimeMilliseconds();
        long sinceLast = now - lastStepTicks;
        long sinceStart = now - startTicks;
        lastStepTicks = now;
        string message = string.Format(StringDecoder2.ResolveString(1901892779), step, sinceLast, sinceStart);
        LogBuffer.Write(LogType.Info, message);
    }

    /// <summary>
    /// Lock-free add. It combines the listener with the delegate it last observed and publishes the
    /// result only if statusChanged still holds that delegate; otherwise it retries with the value
    /// another thread stored. Adding the same listener twice makes it fire twice per status.
    /// </summary>
    public static void AddStatusListener(Action<string> listener)
    {
        Action<string> current = statusChanged;
        Action<string> observed;
        do
        {
            observed = current;
            Action<string> combined = (Action<string>)Delegate.Combine(observed, listener);
            current = Interlocked.CompareExchange(ref statusChanged, combined, observed);
        }
        while (current != observed);
    }

    /// <summary>
    /// Same retry loop as AddStatusListener, using Delegate.Remove, which drops the last occurrence
    /// of the listener. Removing a listener that was never added leaves the list as it was.
    /// </summary>
    public static void RemoveStatusListener(Action<string> listener)
    {
        Action<string> current = statusChanged;
        Action<string> observed;
        do
        {
            observed = current;
            Action<string> remaining = (Action<string>)Delegate.Remove(observed, listener);
            current = Interlocked.CompareExchange(ref statusChanged, remaining, observed);
        }
        while (current != observed);
    }

    public static void SetStatusReporter(IStatusReporter reporter)
    {
        statusReporter = reporter;
    }

    /// <summary>
    /// Returns the name of the first adapter, in enumeration order, that is Up and has at least one
    /// gateway address. Returns an empty string when no adapter qualifies.
    /// </summary>
    public static string GetGatewayInterfaceName()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.GetIPProperties().GatewayAddresses.Any())
            .FirstOrDefault()?.Name ?? string.Empty;
    }

    /// <summary>
    /// Single-profile connect. Steps run in this order: validate the profile, start the process,
    /// write the config from inside the DecryptAndDeliver callback, wait up to 5000 ms for the
    /// adapter address, then run the verification chosen by Windows version. Each failure marks
    /// Error, logs, and returns early.
    /// </summary>
    public static void Start(AppSettings2 info)
    {
        TapAdapterRepair.WaitForRepair(1500);
        startTicks = NtpClock.GetUptimeMilliseconds();
        lastStepTicks = startTicks;
        lock (errorLinesLock) { errorLines.Clear(); }

        // Unlike Connect, a missing profile or missing field here marks the state Error instead
        // of throwing.
        if (info == null || string.IsNullOrEmpty(info.GetApiKey()) ||
            string.IsNullOrEmpty(info.GetEndpoint()) || string.IsNullOrEmpty(info.GetToken()))
        {
            MarkFailed();
            return;
        }

        LogStep(StringDecoder2.ResolveString(1901892834));
        string serverName = NormalizeServerName(info.GetToken());
        // Called between two timing steps, so whatever time it takes appears as the second step's
        // interval in the log.
        LicenseValidator2.Activate();
        LogStep(StringDecoder2.ResolveString(1901892848));

        string platformDir = Environment.Is64BitProcess ? StringDecoder2.ResolveString(1901899212) : StringDecoder2.ResolveString(1901899190);
        string openVpnDir = Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), platformDir);
        string bin = Path.Combine(openVpnDir, StringDecoder2.ResolveString(1901899226));

        if (!File.Exists(bin))
        {
            MarkFailed();
            return;
        }

        // Same environment change as in Connect: the OpenVPN directory is placed first in the
        // variable the child inherits.
        Environment.SetEnvironmentVariable(StringDecoder2.ResolveString(1901899052), openVpnDir + StringDecoder2.ResolveString(1901984018) + Environment.GetEnvironmentVariable(StringDecoder2.ResolveString(1901899052)));
        LogStep(StringDecoder2.ResolveString(1901892626));

        try
        {
            openVpnProcess = new Process();
            openVpnProcess.StartInfo.FileName = bin;
            openVpnProcess.StartInfo.Arguments = StringDecoder2.ResolveString(1901899102);
            openVpnProcess.StartInfo.WorkingDirectory = openVpnDir;
            openVpnProcess.StartInfo.CreateNoWindow = true;
            openVpnProcess.StartInfo.UseShellExecute = false;
            openVpnProcess.StartInfo.RedirectStandardInput = true;
            openVpnProcess.StartInfo.RedirectStandardOutput = true;
            openVpnProcess.StartInfo.RedirectStandardError = true;
            // Handlers are attached before Start so no line is lost once the asynchronous reads
            // begin.
            openVpnProcess.OutputDataReceived += OnOutputIgnored;
            openVpnProcess.ErrorDataReceived += OnErrorData;
            Log(LogType.Info, StringDecoder2.ResolveString(1901892666));
            // Listeners are told the process is starting before Start runs, so they receive this
            // status even if Start then throws and MarkFailed follows.
            NotifyStatus(StringDecoder2.ResolveString(1901970067));
            openVpnProcess.Start();
            try
            {
                // If adding the process to ChildProcessJob fails, the error is ignored and the
                // connection goes ahead.
                ChildProcessJob.AddProcess(openVpnProcess);
            }
            catch (Exception)
            {
            }
            openVpnProcess.BeginOutputReadLine();
            openVpnProcess.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            MarkFailed();
            Log(LogType.Error, StringDecoder2.ResolveString(1901892711) + ex.Message);
            return;
        }

        LogStep(StringDecoder2.ResolveString(1901893054));
        try
        {
            // The key is handed to DecryptAndDeliver together with a callback, and the config is
            // written from inside that callback using the delivered bytes. WriteProfileConfig
            // zeroes the characters and buffer it creates. Any exception from decryption or
            // writing kills the child and marks Error.
            SecureCipher.DecryptAndDeliver(info.GetApiKey(), payload => WriteProfileConfig(openVpnProcess, info, serverName, payload));
        }
        catch (Exception ex)
        {
            Log(LogType.Error, StringDecoder2.ResolveString(1901893063) + ex.Message);
            try { openVpnProcess?.Kill(); } catch { }
            MarkFailed();
            return;
        }

        LogStep(StringDecoder2.ResolveString(1901892886));
        // The wait combines an address-change event with a 200 ms poll. The event can end the wait
        // as soon as Windows reports a change. The poll catches the address, or a child exit, when
        // no event arrives. Both checks use HasAssignedAddress, which needs one exact address on
        // the adapter.
        bool ready = false;
        Stopwatch waitWatch = Stopwatch.StartNew();
        using (ManualResetEventSlim readySignal = new ManualResetEventSlim(false))
        {
            NetworkAddressChangedEventHandler handler = (sender, args) =>
            {
                if (HasAssignedAddress(GetAdapterName()))
                {
                    readySignal.Set();
                }
            };
            // Subscribed before the first direct check, so a change that happens between that
            // check and the loop still sets the signal.
            NetworkChange.NetworkAddressChanged += handler;
            try
            {
                if (HasAssignedAddress(GetAdapterName()))
                {
                    readySignal.Set();
                }
                // The loop ends after 5000 ms whether or not the address appeared. Only a missing
                // or exited process fails the attempt after the wait. A running process without
                // the address still goes on to verification, and `ready` is only logged.
                while (waitWatch.ElapsedMilliseconds < 5000L)
                {
                    if (readySignal.Wait(200))
                    {
                        ready = true;
                        break;
                    }
                    if (openVpnProcess == null || openVpnProcess.HasExited)
                    {
                        break;
                    }
                    if (HasAssignedAddress(GetAdapterName()))
                    {
                        ready = true;
                        break;
                    }
                }
            }
            finally
            {
                // Unsubscribed in finally, before the using block disposes readySignal, so the
                // handler is detached on every exit from the loop.
                NetworkChange.NetworkAddressChanged -= handler;
            }
        }
        waitWatch.Stop();
        LogBuffer.Write(LogType.Info, string.Format(StringDecoder2.ResolveString(1901892951), waitWatch.ElapsedMilliseconds, ready));

        LogStep(StringDecoder2.ResolveString(1901894327));
        // Copies the field once so the null check and the HasExited check look at the same object,
        // even if Stop clears the field in the meantime.
        Process current = openVpnProcess;
        if (current == null)
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901894364));
            DumpFailureDiagnostics(null, StringDecoder2.ResolveString(1901894221));
            MarkFailed();
            return;
        }
        if (current.HasExited)
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901894247));
            DumpFailureDiagnostics(current, StringDecoder2.ResolveString(1901894576));
            MarkFailed();
            LogStep(StringDecoder2.ResolveString(1901894609));
            return;
        }

        LogStep(StringDecoder2.ResolveString(1901894642));
        Log(LogType.Info, StringDecoder2.ResolveString(1901894429));
        NotifyStatus(StringDecoder2.ResolveString(1901969768));

        // WindowsServer2012 and WindowsServer2012R2 are verified by route lookup alone. Every
        // other version is verified by internet probes plus a route check.
        WindowsVersion version = WindowsVersionInfo.GetWindowsVersion();
        bool verified = version == WindowsVersion.WindowsServer2012 || version == WindowsVersion.WindowsServer2012R2
            ? VerifyLegacyConnection()
            : VerifyConnection();
        // Failure is marked and Stop is called only once. If the health timer or another path
        // already set Error, this is skipped.
        if (!verified && ProgramHelpers.GetConnectionState() != VPNConnectionState.Error)
        {
            MarkFailed();
            Stop();
        }
    }

    /// <summary>
    /// Starts the traffic monitor, then runs up to 30 attempts, 500 ms apart. Each attempt checks
    /// that the child is still alive and probes internet reachability. A reachable probe with a
    /// default route on the adapter succeeds at once. Without that route, five reachable probes in
    /// a row also succeed, and any unreachable probe resets the count. Exit or loss of the process
    /// fails immediately with diagnostics.
    /// </summary>
    private static bool VerifyConnection()
    {
        bool trafficSeen = false;
        int routeHits = 0;
        StartTrafficMonitor(GetAdapterName(), (sent, received, sentText, receivedText) =>
        {
            // Latches true once either running total passes 1024 bytes. It is logged and passed to
            // OnConnected, but it never decides success.
            if (!trafficSeen && (sent > 1024L || received > 1024L))
            {
                trafficSeen = true;
            }
        });
        LogStep(StringDecoder2.ResolveString(1901894476));
        Log(LogType.Info, StringDecoder2.ResolveString(1901894509));
        NotifyStatus(StringDecoder2.ResolveString(1901969755));

        int attempt = 0;
        // elapsed grows only by the 500 ms sleep, giving 30 iterations from 0 to 14500. Each
        // ProbeInternet call can take up to about another second, so real time can run well past
        // 15 s.
        for (int elapsed = 0; elapsed < 15000; elapsed += 500)
        {
            Process current = openVpnProcess;
            if (current == null)
            {
                Log(LogType.Info, StringDecoder2.ResolveString(1901893854));
                DumpFailureDiagnostics(null, StringDecoder2.ResolveString(1901893725));
                LogStep(StringDecoder2.ResolveString(1901893728));
                return false;
            }
            if (current.HasExited)
            {
                Log(LogType.Info, StringDecoder2.ResolveString(1901894022));
                DumpFailureDiagnostics(current, StringDecoder2.ResolveString(1901894129));
                LogStep(StringDecoder2.ResolveString(1901893914));
                return false;
            }
            attempt++;
            Stopwatch probeWatch = Stopwatch.StartNew();
            bool reachable = ProbeInternet();
            probeWatch.Stop();
            Log(LogType.Debug, string.Format(StringDecoder2.ResolveString(1901893949), attempt, elapsed, probeWatch.ElapsedMilliseconds, reachable, trafficSeen));
            if (reachable)
            {
                if (HasDefaultRouteOnAdapter())
                {
                    OnConnected(StringDecoder2.ResolveString(1901895310), attempt, 0L, 0L, trafficSeen);
                    return true;
                }
                // Example: probes reachable on attempts 3 through 7 with no default route on the
                // adapter give routeHits 1 to 5, and attempt 7 succeeds. An unreachable attempt 6
                // would reset the count to 0 and push success back.
                routeHits++;
                if (routeHits >= 5)
                {
                    OnConnected(StringDecoder2.ResolveString(1901895310), attempt, 0L, 0L, trafficSeen);
                    return true;
                }
            }
            else
            {
                routeHits = 0;
            }
            Thread.Sleep(500);
        }
        // The logged figure 15 is the nominal loop length, 15000 ms, expressed in seconds.
        Log(LogType.Info, StringDecoder2.ResolveString(1901895323) + 15.ToString() + StringDecoder2.ResolveString(1901895420));
        DumpFailureDiagnostics(openVpnProcess, StringDecoder2.ResolveString(1901895179));
        LogStep(StringDecoder2.ResolveString(1901895192));
        return false;
    }

    /// <summary>
    /// Route-only verification: up to 30 attempts, 500 ms apart. Each attempt checks that the child
    /// is alive and looks up the adapter's interface index until a positive one is found. It
    /// succeeds as soon as RoutingTable reports a default route on that index. No internet probe is
    /// made, and the traffic flag is only logged.
    /// </summary>
    private static bool VerifyLegacyConnection()
    {
        bool trafficSeen = false;
        StartTrafficMonitor(GetAdapterName(), (sent, received, sentText, receivedText) =>
        {
            if (!trafficSeen && (sent > 1024L || received > 1024L))
            {
                trafficSeen = true;
            }
        });
        LogStep(StringDecoder2.ResolveString(1901895224));
        Log(LogType.Info, StringDecoder2.ResolveString(1901895251));
        NotifyStatus(StringDecoder2.ResolveString(1901969755));

        int attempt = 0;
        int interfaceIndex = -1;
        for (int elapsed = 0; elapsed < 15000; elapsed += 500)
        {
            Process current = openVpnProcess;
            if (current == null)
            {
                Log(LogType.Info, StringDecoder2.ResolveString(1901895630));
                DumpFailureDiagnostics(null, StringDecoder2.ResolveString(1901895517));
                LogStep(StringDecoder2.ResolveString(1901895544));
                return false;
            }
            if (current.HasExited)
            {
                Log(LogType.Info, StringDecoder2.ResolveString(1901894812));
                DumpFailureDiagnostics(current, StringDecoder2.ResolveString(1901894663));
                LogStep(StringDecoder2.ResolveString(1901894688));
                return false;
            }
            attempt++;
            // previousIndex makes the discovery log line appear once, on the attempt where the
            // index first becomes positive. After that the index is cached and not looked up
            // again.
            int previousIndex = interfaceIndex;
            if (interfaceIndex <= 0)
            {
                interfaceIndex = RoutingTable.GetInterfaceIndex(GetAdapterName());
            }
            if (interfaceIndex > 0 && previousIndex <= 0)
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901894724) + interfaceIndex.ToString() + StringDecoder2.ResolveString(1901894775) + attempt.ToString() + StringDecoder2.ResolveString(1901895046) + elapsed.ToString() + StringDecoder2.ResolveString(1901899696));
            }
            // An index of zero or below means the adapter cannot be resolved yet. That attempt
            // only logs and sleeps.
            if (interfaceIndex > 0)
            {
                Stopwatch routeWatch = Stopwatch.StartNew();
                bool hasRoute = RoutingTable.HasDefaultRoute(interfaceIndex);
                routeWatch.Stop();
                Log(LogType.Debug, string.Format(StringDecoder2.ResolveString(1901895062), attempt, elapsed, interfaceIndex, routeWatch.ElapsedMilliseconds, hasRoute, trafficSeen));
                if (hasRoute)
                {
                    Log(LogType.Info, string.Format(StringDecoder2.ResolveString(1901894913), elapsed, attempt));
                    OnConnected(StringDecoder2.ResolveString(1901888152), attempt, 0L, 0L, trafficSeen);
                    return true;
                }
            }
            else
            {
                Log(LogType.Debug, string.Format(StringDecoder2.ResolveString(1901888173), attempt, elapsed));
            }
            Thread.Sleep(500);
        }
        Log(LogType.Info, StringDecoder2.ResolveString(1901888086) + 15.ToString() + StringDecoder2.ResolveString(1901888459));
        DumpFailureDiagnostics(openVpnProcess, StringDecoder2.ResolveString(1901888332));
        LogStep(StringDecoder2.ResolveString(1901888361));
        return false;
    }

    /// <summary>
    /// Sets the Connected state and notifies listeners before any UI or logging work, so the form
    /// and listeners already see the final state. Exceptions in the UI and summary block go to
    /// CrashLogger and do not undo the state. The health timer starts last, in its own guarded
    /// call. Both verification methods pass 0 for the byte counts.
    /// </summary>
    private static void OnConnected(string method, int attempts, long sentBytes, long receivedBytes, bool trafficSeen)
    {
        NotifyStatus(StringDecoder2.ResolveString(1901970161));
        ProgramHelpers.SetConnectionState(VPNConnectionState.Connected);
        try
        {
            MainForm.GetCurrent()?.ShowConnectionState(VPNConnectionState.Connected);
            Log(LogType.Info, StringDecoder2.ResolveString(1901887626));
            LogStep(StringDecoder2.ResolveString(1901887653));
            // Dividing by 1000d gives seconds with a fraction; for example, 12345 ms since
            // startTicks is formatted as 12.345.
            long elapsed = NtpClock.GetUptimeMilliseconds() - startTicks;
            string summary;
            // The summary with byte counts is used only when method equals one particular resolved
            // string. Any other method gets the summary with the traffic flag instead.
            if (method == StringDecoder2.ResolveString(1901887690))
            {
                summary = string.Format(StringDecoder2.ResolveString(1901887685), elapsed / 1000d, method, attempts, sentBytes, receivedBytes);
            }
            else
            {
                summary = string.Format(StringDecoder2.ResolveString(1901887590), elapsed / 1000d, method, attempts, trafficSeen);
            }
            LogBuffer.Write(LogType.Info, summary);
        }
        catch (Exception ex)
        {
            try
            {
                CrashLogger.LogException(ex, StringDecoder2.ResolveString(1901887749), false);
            }
            catch
            {
            }
        }
        try
        {
            StartHealthTimer();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Disposes any existing health timer first, then schedules OnHealthTick for 5000 ms from now
    /// and every 5000 ms after that.
    /// </summary>
    private static void StartHealthTimer()
    {
        StopHealthTimer();
        healthTimer = new Timer(OnHealthTick, null, 5000, 5000);
    }

    private static void StopHealthTimer()
    {
        // Reads the field once, disposes that timer while ignoring errors, and clears the field.
        // Calling it with no timer does nothing.
        Timer timer = healthTimer;
        if (timer != null)
        {
            try
            {
                timer.Dispose();
            }
            catch
            {
            }
            healthTimer = null;
        }
    }

    /// <summary>
    /// Runs on a timer thread every five seconds. If the process is gone or has exited, it logs a
    /// process snapshot, disarms itself, and fails the connection. If the process runs but the
    /// adapter no longer holds the exact address HasAssignedAddress checks for, it disarms itself
    /// and fails without a snapshot. Every exception is swallowed, so a tick never throws on the
    /// timer thread.
    /// </summary>
    private static void OnHealthTick(object state)
    {
        try
        {
            Process process = openVpnProcess;
            if (process == null || process.HasExited)
            {
                try
                {
                    DumpProcessSnapshot();
                }
                catch (Exception)
                {
                }
                StopHealthTimer();
                // Skipped when the state is already Error, so a failure reported elsewhere is not
                // stopped twice.
                if (ProgramHelpers.GetConnectionState() != VPNConnectionState.Error)
                {
                    MarkFailed();
                    Stop();
                }
                return;
            }
            // Losing the expected address while the child still runs counts as a failure, just
            // like the child exiting.
            if (!HasAssignedAddress(GetAdapterName()))
            {
                StopHealthTimer();
                if (ProgramHelpers.GetConnectionState() != VPNConnectionState.Error)
                {
                    MarkFailed();
                    Stop();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Takes the process out of the shared field under processLock, so of two concurrent calls only
    /// one gets a non-null process to kill. A live process is killed, given up to 2000 ms to exit,
    /// disposed, and followed by a TapAdapterRepair request. A null or already-exited one skips
    /// that block. The traffic monitor stops either way, and any exception is logged at Debug level
    /// instead of thrown.
    /// </summary>
    public static void Stop()
    {
        try
        {
            StopHealthTimer();
            Process process = null;
            lock (processLock)
            {
                process = openVpnProcess;
                openVpnProcess = null;
            }
            if (process != null && !process.HasExited)
            {
                Log(LogType.Info, StringDecoder2.ResolveString(1901887785));
                NotifyStatus(StringDecoder2.ResolveString(1901969948));
                // Each teardown step is guarded separately, so a failed Kill still lets the wait
                // and Dispose run.
                try { process.Kill(); } catch { }
                try { process.WaitForExit(2000); } catch { }
                try { process.Dispose(); } catch { }
                Log(LogType.Info, StringDecoder2.ResolveString(1901887836));
                TapAdapterRepair.ScheduleRepair(200);
            }
            StopTrafficMonitor();
        }
        catch (Exception ex)
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901889167) + ex.Message);
        }
    }

    /// <summary>
    /// Trims and lower-cases using the invariant culture, so " Srv1 " becomes "srv1" under any
    /// system locale. A null or empty token returns a fixed default string.
    /// </summary>
    private static string NormalizeServerName(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return StringDecoder2.ResolveString(1901980051);
        }
        return token.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Same render-then-send pattern as WriteConfig, but the delivered payload bytes are first
    /// decoded to characters for escaping. The decoded characters and the rendered buffer are
    /// zeroed in finally whether or not the write succeeds. The payload byte array itself is not
    /// cleared here.
    /// </summary>
    private static void WriteProfileConfig(Process process, AppSettings2 profile, string serverName, byte[] payload)
    {
        char[] payloadChars = null;
        MemoryStream buffer = null;
        byte[] bytes = null;
        try
        {
            // Encoding.UTF8 replaces invalid byte sequences with replacement characters instead of
            // throwing, so a malformed payload still renders rather than failing here.
            payloadChars = Encoding.UTF8.GetChars(payload);
            buffer = new MemoryStream(2048);
            StreamWriter writer = new StreamWriter(buffer, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 2048, leaveOpen: true);
            try
            {
                WriteProfileSettings(writer, profile, serverName, payloadChars);
                writer.Flush();
            }
            finally
            {
                writer.Dispose();
            }
            bytes = buffer.GetBuffer();
            int length = (int)buffer.Length;
            Stream input = process.StandardInput.BaseStream;
            input.Write(bytes, 0, length);
            input.Flush();
            process.StandardInput.Close();
        }
        finally
        {
            if (payloadChars != null)
            {
                Array.Clear(payloadChars, 0, payloadChars.Length);
            }
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
            if (buffer != null)
            {
                try
                {
                    buffer.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Builds the single-profile config. It writes fixed fragments, a mode string chosen by
    /// template.IsFeatureEnabled, the Windows-version driver name and the value 1420. Then come the
    /// quoted endpoint, the port, the quoted server name and the escaped payload, followed by the
    /// template section and its cipher name. The template comes from ConfigTemplate.GetCurrent, not
    /// from the profile.
    /// </summary>
    private static void WriteProfileSettings(StreamWriter writer, AppSettings2 profile, string serverName, char[] payload)
    {
        writer.Write(StringDecoder2.ResolveString(1901892460));
        writer.Write(StringDecoder2.ResolveString(1901891747));
        writer.Write(StringDecoder2.ResolveString(1901889240));
        writer.Write(StringDecoder2.ResolveString(1901889262));
        writer.Write(StringDecoder2.ResolveString(1901893382));
        writer.Write(StringDecoder2.ResolveString(1901889061));
        writer.Write(StringDecoder2.ResolveString(1901891612));
        WindowsVersion version = WindowsVersionInfo.GetWindowsVersion();
        bool legacyServer = version == WindowsVersion.WindowsServer2012 || version == WindowsVersion.WindowsServer2012R2;
        string driverName = legacyServer ? StringDecoder2.ResolveString(1901891622) : StringDecoder2.ResolveString(1901891627);
        // IsFeatureEnabled receives true on every version except WindowsServer2012 and
        // WindowsServer2012R2, which always pass false.
        bool modernOs = !legacyServer;
        ConfigTemplate template = ConfigTemplate.GetCurrent();
        string mode = template.IsFeatureEnabled(modernOs) ? StringDecoder2.ResolveString(1901982674) : StringDecoder2.ResolveString(1901889102);
        writer.Write(StringDecoder2.ResolveString(1901891910));
        writer.Write(StringDecoder2.ResolveString(1901891946));
        writer.Write(StringDecoder2.ResolveString(1901891966));
        writer.Write(StringDecoder2.ResolveString(1901893248));
        writer.Write(StringDecoder2.ResolveString(1901893287));
        writer.Write(StringDecoder2.ResolveString(1901893316));
        writer.Write(StringDecoder2.ResolveString(1901889114) + mode + StringDecoder2.ResolveString(1901978992));
        writer.Write(StringDecoder2.ResolveString(1901893177) + driverName + StringDecoder2.ResolveString(1901893193));
        writer.Write(StringDecoder2.ResolveString(1901893184) + 1420.ToString());
        writer.Write(StringDecoder2.ResolveString(1901893203));
        writer.Write(StringDecoder2.ResolveString(1901893225));
        writer.Write(StringDecoder2.ResolveString(1901977894));
        writer.Write(StringDecoder2.ResolveString(1901889132));
        writer.Write(StringDecoder2.ResolveString(1901889416));
        writer.Write(StringDecoder2.ResolveString(1901889426));
        WriteQuoted(writer, profile.GetEndpoint());
        writer.Write(StringDecoder2.ResolveString(1901978992));
        writer.Write(StringDecoder2.ResolveString(1901889442));
        // The port goes through the StreamWriter overload for its type, with no quoting or
        // escaping.
        writer.Write(profile.GetPort());
        writer.Write(StringDecoder2.ResolveString(1901978992));
        writer.Write(StringDecoder2.ResolveString(1901889461));
        WriteQuoted(writer, serverName);
        writer.Write(StringDecoder2.ResolveString(1901978992));
        writer.Write(StringDecoder2.ResolveString(1901889477));
        // The payload is escaped one character at a time, without the quote marks WriteQuoted
        // would add.
        WriteEscaped(writer, payload);
        writer.Write(StringDecoder2.ResolveString(1901982134));
        writer.Write(StringDecoder2.ResolveString(1901891612));
        writer.Write(StringDecoder2.ResolveString(1901893613));
        writer.Write(StringDecoder2.ResolveString(1901893382));
        writer.Write(StringDecoder2.ResolveString(1901893405));
        writer.Write(StringDecoder2.ResolveString(1901893421));
        writer.Write(StringDecoder2.ResolveString(1901889514));
        writer.Write(StringDecoder2.ResolveString(1901889520));
        template.WriteTo(writer, WriteQuoted);
        writer.Write(StringDecoder2.ResolveString(1901893382));
        writer.Write(StringDecoder2.ResolveString(1901893461));
        writer.Write(StringDecoder2.ResolveString(1901892745) + template.GetCipherName() + StringDecoder2.ResolveString(1901982134));
        writer.Write(StringDecoder2.ResolveString(1901977918));
        // Overrides are only logged. The log call sits between two fragment writes but adds
        // nothing to the rendered text.
        if (template.HasOverrides())
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901889313) + template.DescribeOverrides());
        }
        writer.Write(StringDecoder2.ResolveString(1901977918));
    }

    /// <summary>
    /// Wraps the escaped value in double quotes. A null value writes just the two quote marks, so
    /// the field is still present but empty.
    /// </summary>
    private static void WriteQuoted(StreamWriter writer, string value)
    {
        writer.Write('"');
        if (value != null)
        {
            foreach (char c in value)
            {
                WriteEscapedChar(writer, c);
            }
        }
        writer.Write('"');
    }

    /// <summary>
    /// Escapes without quotes. A null array writes nothing at all, unlike WriteQuoted's empty pair.
    /// </summary>
    private static void WriteEscaped(StreamWriter writer, char[] value)
    {
        if (value == null)
        {
            return;
        }
        foreach (char c in value)
        {
            WriteEscapedChar(writer, c);
        }
    }

    /// <summary>
    /// Replaces the double quote, the backslash and five named control characters with fixed
    /// strings. Any other character below space becomes a prefix followed by its code, formatted
    /// with a fixed format string. Everything else, including non-ASCII characters, passes through
    /// unchanged for the UTF-8 writer to encode.
    /// </summary>
    private static void WriteEscapedChar(StreamWriter writer, char c)
    {
        switch (c)
        {
            case '"':
                writer.Write(StringDecoder2.ResolveString(1901982173));
                return;
            case '\\':
                writer.Write(StringDecoder2.ResolveString(1901982150));
                return;
            case '\n':
                writer.Write(StringDecoder2.ResolveString(1901889333));
                return;
            case '\r':
                writer.Write(StringDecoder2.ResolveString(1901889356));
                return;
            case '\t':
                writer.Write(StringDecoder2.ResolveString(1901889371));
                return;
            case '\b':
                writer.Write(StringDecoder2.ResolveString(1901889362));
                return;
            case '\f':
                writer.Write(StringDecoder2.ResolveString(1901889385));
                return;
            default:
                // Example: character 1 matches none of the named cases and is below space, so it
                // is written as the prefix followed by the number 1 in the fixed format.
                if (c < ' ')
                {
                    writer.Write(StringDecoder2.ResolveString(1901889376));
                    writer.Write(((int)c).ToString(StringDecoder2.ResolveString(1901919412)));
                    return;
                }
                writer.Write(c);
                return;
        }
    }

    /// <summary>
    /// Returns true only when the named adapter is Up and holds an IPv4 address whose text equals
    /// one fixed value exactly. Any enumeration error returns false. The post-start waits in Start
    /// and WaitForTunnel and the health check in OnHealthTick all depend on this exact match.
    /// </summary>
    private static bool HasAssignedAddress(string adapterName)
    {
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase) && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (adapter.GetIPProperties().UnicastAddresses.Any(address =>
                        address.Address.AddressFamily == AddressFamily.InterNetwork &&
                        address.Address.ToString() == StringDecoder2.ResolveString(1901898759)))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Resolves the adapter's interface index and asks RoutingTable whether a default route uses
    /// it. An index of zero or below, or any exception, counts as no route.
    /// </summary>
    private static bool HasDefaultRouteOnAdapter()
    {
        try
        {
            int index = RoutingTable.GetInterfaceIndex(GetAdapterName());
            if (index <= 0)
            {
                return false;
            }
            return RoutingTable.HasDefaultRoute(index);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries a TCP connect limited to timeoutMs using the Begin/End pattern. On timeout it closes
    /// the client and returns false. An error from EndConnect, such as a refused connection, also
    /// returns false. The using block closes the client in every case, so a successful check leaves
    /// no connection open.
    /// </summary>
    private static bool TryTcpConnect(string host, int port, int timeoutMs)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult pending = client.BeginConnect(host, port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    return false;
                }
                try
                {
                    client.EndConnect(pending);
                    if (client.Connected)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// Races TCP connects to five hosts on port 443 in parallel on the thread pool, each with an
    /// 800 ms timeout, and waits at most 1000 ms overall. The first success wins the
    /// compare-exchange on result, records its endpoint's TryCount in tries, and sets done so the
    /// wait ends early. When every worker finishes without success, the final decrement of
    /// remaining sets done. The winner's tag, or 0, is stored in
    /// ProgramHelpers.CounterState.counter.
    /// </summary>
    private static bool ProbeInternet()
    {
        RetryEndpoint<string, int, int>[] endpoints = new RetryEndpoint<string, int, int>[]
        {
            new RetryEndpoint<string, int, int>(StringDecoder2.ResolveString(1901978964), 443, 1),
            new RetryEndpoint<string, int, int>(StringDecoder2.ResolveString(1901978970), 443, 2),
            new RetryEndpoint<string, int, int>(StringDecoder2.ResolveString(1901978982), 443, 3),
            new RetryEndpoint<string, int, int>(StringDecoder2.ResolveString(1901928284), 443, 4),
            new RetryEndpoint<string, int, int>(StringDecoder2.ResolveString(1901928302), 443, 5)
        };
        // result is an int used as a 0-or-1 flag so that Interlocked and Volatile can work on it
        // from the worker lambdas that capture it.
        int result = 0;
        int tries = 0;
        int remaining = endpoints.Length;
        ManualResetEventSlim done = new ManualResetEventSlim(false);

        foreach (RetryEndpoint<string, int, int> endpoint in endpoints)
        {
            RetryEndpoint<string, int, int> target = endpoint;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    if (Volatile.Read(ref result) == 1)
                    {
                        if (Interlocked.Decrement(ref remaining) == 0)
                        {
                            done.Set();
                        }
                        return;
                    }
                    // CompareExchange from 0 to 1 succeeds for only one worker, so tries holds
                    // exactly one endpoint's tag even when several connects succeed.
                    if (TryTcpConnect(target.Host, target.Port, 800) && Interlocked.CompareExchange(ref result, 1, 0) == 0)
                    {
                        Interlocked.Exchange(ref tries, target.TryCount);
                        done.Set();
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        if (Interlocked.Decrement(ref remaining) == 0)
                        {
                            done.Set();
                        }
                    }
                    catch
                    {
                    }
                }
            });
        }

        // Waits at most 1000 ms. A connect still in progress after that keeps running on the pool,
        // but its result is not reflected in the value this call returns.
        done.Wait(1000);
        bool reachable = Volatile.Read(ref result) == 1;
        // Example: if the third endpoint connects first, counter becomes 3; if none connects
        // within the wait, counter becomes 0.
        ProgramHelpers.CounterState.counter = reachable ? Volatile.Read(ref tries) : 0;
        return reachable;
    }

    /// <summary>
    /// Looks up the adapter by name up to five times, after delays of 0, 50, 100, 200 and 400 ms
    /// (750 ms worst case), and logs how long that took. If the adapter never appears, it returns
    /// without creating a timer, so callbacks never fire. Otherwise it uses the current IPv4
    /// counters as the baseline, zeroes the totals, and samples once a second, passing running
    /// totals and their FormatByteSize text to the callback.
    /// </summary>
    public static void StartTrafficMonitor(string adapterName, Action<long, long, string, string> callback)
    {
        Stopwatch lookupWatch = Stopwatch.StartNew();
        NetworkInterface adapter = null;
        int attempts = 0;
        int[] delays = new int[] { 0, 50, 100, 200, 400 };
        for (int i = 0; i < delays.Length && adapter == null; i++)
        {
            attempts = i + 1;
            if (delays[i] > 0)
            {
                Thread.Sleep(delays[i]);
            }
            adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(candidate => candidate.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
        }
        lookupWatch.Stop();
        LogBuffer.Write(LogType.Info, string.Format(StringDecoder2.ResolveString(1901889407), lookupWatch.ElapsedMilliseconds, attempts, adapter != null));
        if (adapter == null)
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901888736) + adapterName);
            return;
        }

        IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
        lastBytesSent = statistics.BytesSent;
        lastBytesReceived = statistics.BytesReceived;
        totalBytesSent = 0L;
        totalBytesReceived = 0L;
        // The lambda captures the adapter object found above, so each tick reads statistics from
        // that same interface object.
        trafficTimer = new Timer(state =>
        {
            try
            {
                IPv4InterfaceStatistics current = adapter.GetIPv4Statistics();
                long sent = current.BytesSent;
                long received = current.BytesReceived;
                long sentDelta = sent - lastBytesSent;
                long receivedDelta = received - lastBytesReceived;
                // A negative delta, seen when a counter restarts lower, is treated as zero, and
                // the new reading becomes the baseline. Example: last 5000, now 200 gives delta 0
                // and last becomes 200.
                if (sentDelta < 0L)
                {
                    sentDelta = 0L;
                }
                if (receivedDelta < 0L)
                {
                    receivedDelta = 0L;
                }
                totalBytesSent += sentDelta;
                totalBytesReceived += receivedDelta;
                lastBytesSent = sent;
                lastBytesReceived = received;
                string sentText = ProgramHelpers.FormatByteSize(totalBytesSent);
                string receivedText = ProgramHelpers.FormatByteSize(totalBytesReceived);
                callback?.Invoke(totalBytesSent, totalBytesReceived, sentText, receivedText);
            }
            catch
            {
            }
        }, null, 1000, 1000);
    }

    public static void StopTrafficMonitor()
    {
        // Disposes and clears the traffic timer. With no monitor running it does nothing.
        if (trafficTimer != null)
        {
            trafficTimer.Dispose();
            trafficTimer = null;
        }
    }

    /// <summary>
    /// The null-conditional reads the listener list once and invokes every listener in order. An
    /// exception from one listener is swallowed, which also skips the listeners after it in that
    /// invocation.
    /// </summary>
    private static void NotifyStatus(string status)
    {
        try
        {
            statusChanged?.Invoke(status);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The state is set before listeners are notified, so a listener reading the state already sees
    /// Error.
    /// </summary>
    private static void MarkFailed()
    {
        ProgramHelpers.SetConnectionState(VPNConnectionState.Error);
        NotifyStatus(StringDecoder2.ResolveString(1901969921));
    }

    private static void Log(LogType type, string message)
    {
        // Every message gets a fixed prefix. LogStep and the direct LogBuffer.Write calls in this
        // class bypass it.
        LogBuffer.Write(type, StringDecoder2.ResolveString(1901888557) + message);
    }

    /// <summary>
    /// Discards stdout lines; only stderr is kept for diagnostics.
    /// </summary>
    private static void OnOutputIgnored(object sender, DataReceivedEventArgs n)
    {
    }

    /// <summary>
    /// Called on a reader thread once per stderr line. A null value, which marks the end of the
    /// stream, and empty lines are skipped. When 50 lines are held, the oldest is dropped before
    /// the new one is added, so the queue keeps the latest 50.
    /// </summary>
    private static void OnErrorData(object sender, DataReceivedEventArgs n)
    {
        // Capture output vào FIFO buffer
        if (!string.IsNullOrEmpty(n.Data))
        {
            lock (errorLinesLock)
            {
                if (errorLines.Count >= 50)
                    errorLines.Dequeue();
                errorLines.Enqueue(n.Data);
            }
        }
    }

    /// <summary>
    /// Writes a Debug-level failure report covering the reason, the time since startTicks, the
    /// process's exit state and exit code, the buffered stderr lines, the adapter details and the
    /// routes on the adapter's interface. It first waits up to 500 ms for the process so an exit
    /// already under way can be reported with its code. Each part is guarded, and any failure is
    /// logged instead of thrown.
    /// </summary>
    private static void DumpFailureDiagnostics(Process process, string reason)
    {
        try
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901888573) + reason + StringDecoder2.ResolveString(1901888620));
            long elapsed = NtpClock.GetUptimeMilliseconds() - startTicks;
            Log(LogType.Debug, StringDecoder2.ResolveString(1901888627) + elapsed.ToString() + StringDecoder2.ResolveString(1901964859));
            if (process == null)
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901888926));
                Log(LogType.Debug, StringDecoder2.ResolveString(1901888958));
                Log(LogType.Debug, StringDecoder2.ResolveString(1901888831));
            }
            else
            {
                try
                {
                    process.WaitForExit(500);
                }
                catch
                {
                }
                bool exited = false;
                // These defaults stand for values that could not be read: exit code -1 and
                // DateTime.MinValue times. Lifetime is logged only when both times were actually
                // read.
                int exitCode = -1;
                DateTime startTime = DateTime.MinValue;
                DateTime exitTime = DateTime.MinValue;
                try
                {
                    exited = process.HasExited;
                }
                catch (Exception ex)
                {
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901890228) + ex.Message);
                }
                try
                {
                    startTime = process.StartTime;
                }
                catch
                {
                }
                if (exited)
                {
                    try
                    {
                        exitCode = process.ExitCode;
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901890281) + ex.Message);
                    }
                    try
                    {
                        exitTime = process.ExitTime;
                    }
                    catch
                    {
                    }
                }
                Log(LogType.Debug, StringDecoder2.ResolveString(1901890063) + exited.ToString() + StringDecoder2.ResolveString(1901982739));
                if (exited)
                {
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901890106) + exitCode.ToString() + StringDecoder2.ResolveString(1901890126) + exitCode.ToString(StringDecoder2.ResolveString(1901890139)) + StringDecoder2.ResolveString(1901982739));
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901890130) + DescribeExitCode(exitCode));
                    if (startTime != DateTime.MinValue && exitTime != DateTime.MinValue)
                    {
                        // Example: 1.25 s between StartTime and ExitTime logs 1250; the cast to
                        // long drops any fraction of a millisecond.
                        TimeSpan lifetime = exitTime - startTime;
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901890174) + ((long)lifetime.TotalMilliseconds).ToString() + StringDecoder2.ResolveString(1901964859));
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901890437) + startTime.ToString(StringDecoder2.ResolveString(1901916787)));
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901890464) + exitTime.ToString(StringDecoder2.ResolveString(1901916787)));
                    }
                }
                else
                {
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901890499));
                }
            }

            string[] lines;
            lock (errorLinesLock)
            {
                // Copies the queue under the lock and logs outside it, so OnErrorData is not
                // blocked while the lines are written.
                lines = errorLines.ToArray();
            }
            if (lines.Length == 0)
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901890352));
            }
            else
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901889739) + lines.Length.ToString() + StringDecoder2.ResolveString(1901889757));
                foreach (string line in lines)
                {
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901898774) + line);
                }
            }

            DumpAdapterDetails(GetAdapterName());
            int interfaceIndex = RoutingTable.GetInterfaceIndex(GetAdapterName());
            if (interfaceIndex > 0)
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901889790) + interfaceIndex.ToString() + StringDecoder2.ResolveString(1901984026));
                RoutingTable.ListRoutesForInterface(interfaceIndex, route =>
                {
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901898774) + route);
                });
            }
            else
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901889553));
            }
            Log(LogType.Debug, StringDecoder2.ResolveString(1901889934));
        }
        catch (Exception ex)
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901889971) + ex.Message);
        }
    }

    /// <summary>
    /// For every adapter whose name matches case-insensitively, logs its status, type, description,
    /// IPv4 index, IPv4 addresses and gateways, using a placeholder for empty lists. Logs a
    /// not-found line when nothing matches. A failure reading one adapter's IP properties is logged
    /// and does not stop the scan.
    /// </summary>
    private static void DumpAdapterDetails(string adapterName)
    {
        try
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901890012) + adapterName + StringDecoder2.ResolveString(1901890018));
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            bool found = false;
            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901890035) + adapter.OperationalStatus.ToString());
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901889792) + adapter.NetworkInterfaceType.ToString());
                    Log(LogType.Debug, StringDecoder2.ResolveString(1901889813) + adapter.Description);
                    try
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        int index = -1;
                        try
                        {
                            // If the IPv4 properties cannot be read, the index stays -1 and is
                            // logged as that.
                            index = properties.GetIPv4Properties().Index;
                        }
                        catch
                        {
                        }
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901889850) + index.ToString());
                        string[] addresses = properties.UnicastAddresses
                            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                            .Select(address => address.Address.ToString())
                            .ToArray();
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901889863) + (addresses.Length == 0 ? StringDecoder2.ResolveString(1901920900) : string.Join(StringDecoder2.ResolveString(1901912743), addresses)));
                        string[] gateways = properties.GatewayAddresses
                            .Where(gateway => gateway.Address != null)
                            .Select(gateway => gateway.Address.ToString())
                            .ToArray();
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901889896) + (gateways.Length == 0 ? StringDecoder2.ResolveString(1901920900) : string.Join(StringDecoder2.ResolveString(1901912743), gateways)));
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.Debug, StringDecoder2.ResolveString(1901889907) + ex.Message);
                    }
                }
            }
            if (!found)
            {
                Log(LogType.Debug, StringDecoder2.ResolveString(1901891218));
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Debug, StringDecoder2.ResolveString(1901891085) + ex.Message);
        }
    }

    /// <summary>
    /// Builds one multi-line Info report for OnHealthTick. It covers the process id and exit
    /// details, the buffered stderr lines, and the adapters whose names contain GetAdapterName.
    /// When no such adapter exists, it lists every adapter's name and status instead. Each section
    /// is guarded separately, so one failing section still leaves the others in the report.
    /// </summary>
    private static void DumpProcessSnapshot()
    {
        StringBuilder report = new StringBuilder(StringDecoder2.ResolveString(1901891106));
        report.AppendLine();
        try
        {
            Process process = openVpnProcess;
            if (process == null)
            {
                report.AppendLine(StringDecoder2.ResolveString(1901891140));
            }
            else
            {
                try
                {
                    int processId = process.Id;
                    bool exited = process.HasExited;
                    report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891483), processId));
                    report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891476), exited));
                    if (exited)
                    {
                        try
                        {
                            report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891519), process.ExitCode, process.ExitCode));
                            report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891544), process.ExitTime));
                            report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891583), process.StartTime));
                            report.AppendLine(string.Format(StringDecoder2.ResolveString(1901891357), (process.ExitTime - process.StartTime).TotalSeconds));
                        }
                        catch (Exception ex)
                        {
                            report.AppendLine(StringDecoder2.ResolveString(1901891365) + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    report.AppendLine(StringDecoder2.ResolveString(1901891394) + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            report.AppendLine(StringDecoder2.ResolveString(1901891432) + ex.Message);
        }

        report.AppendLine(StringDecoder2.ResolveString(1901890698));
        try
        {
            lock (errorLinesLock)
            {
                if (errorLines.Count == 0)
                {
                    report.AppendLine(StringDecoder2.ResolveString(1901892761));
                }
                else
                {
                    foreach (string line in errorLines)
                    {
                        report.AppendLine(StringDecoder2.ResolveString(1901964818) + line);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            report.AppendLine(StringDecoder2.ResolveString(1901890739) + ex.Message);
        }

        report.AppendLine(StringDecoder2.ResolveString(1901890778));
        try
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Matches by substring rather than exact name, so any adapter whose name contains the
            // fixed name is included.
            List<NetworkInterface> tunnels = adapters
                .Where(adapter => adapter.Name.IndexOf(GetAdapterName(), StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (tunnels.Count == 0)
            {
                report.AppendLine(StringDecoder2.ResolveString(1901890790));
                report.AppendLine(StringDecoder2.ResolveString(1901890615));
                foreach (NetworkInterface adapter in adapters)
                {
                    report.AppendLine(string.Format(StringDecoder2.ResolveString(1901890654), adapter.Name, adapter.OperationalStatus));
                }
            }
            else
            {
                foreach (NetworkInterface tunnel in tunnels)
                {
                    report.AppendLine(StringDecoder2.ResolveString(1901890661) + tunnel.Name + StringDecoder2.ResolveString(1901945541));
                    report.AppendLine(string.Format(StringDecoder2.ResolveString(1901890679), tunnel.OperationalStatus));
                    report.AppendLine(string.Format(StringDecoder2.ResolveString(1901890971), tunnel.NetworkInterfaceType));
                    try
                    {
                        List<string> addresses = tunnel.GetIPProperties().UnicastAddresses
                            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                            .Select(address => address.Address.ToString())
                            .ToList();
                        report.AppendLine(StringDecoder2.ResolveString(1901890985) + string.Join(StringDecoder2.ResolveString(1901978992), addresses) + StringDecoder2.ResolveString(1901917147));
                        report.AppendLine(StringDecoder2.ResolveString(1901891001));
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine(StringDecoder2.ResolveString(1901891034) + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            report.AppendLine(StringDecoder2.ResolveString(1901891043) + ex.Message);
        }

        report.AppendLine(StringDecoder2.ResolveString(1901890829));
        try
        {
            report.AppendLine(StringDecoder2.ResolveString(1901890859));
        }
        catch (Exception ex)
        {
            report.AppendLine(StringDecoder2.ResolveString(1901884072) + ex.Message);
        }
        report.AppendLine(StringDecoder2.ResolveString(1901884084));

        Log(LogType.Info, report.ToString());
    }

    /// <summary>
    /// Maps a few specific exit codes to fixed descriptions. Any other code gets a generic text
    /// containing the code in a fixed format.
    /// </summary>
    private static string DescribeExitCode(int exitCode)
    {
        switch (exitCode)
        {
            case 0:
                return StringDecoder2.ResolveString(1901884142);
            case 1:
                return StringDecoder2.ResolveString(1901884005);
            case 2:
                return StringDecoder2.ResolveString(1901884332);
            case -1:
                return StringDecoder2.ResolveString(1901884219);
            case -1073741819:
                return StringDecoder2.ResolveString(1901883598);
            case -1073741510:
                return StringDecoder2.ResolveString(1901883481);
            case -1073740791:
                return StringDecoder2.ResolveString(1901883848);
            case -1073741502:
                return StringDecoder2.ResolveString(1901883892);
            default:
                return StringDecoder2.ResolveString(1901883687) + exitCode.ToString(StringDecoder2.ResolveString(1901890139)) + StringDecoder2.ResolveString(1901883725);
        }
    }

    /// <summary>
    /// Pairs a slot number with a profile for ConnectMultiple, which requires slots 1 to 3 with no
    /// repeats.
    /// </summary>
    public sealed class ServerEntry
    {
        private int slot;
        private AppSettings2 profile;
        public int Slot
        {
            get { return slot; }
            set { slot = value; }
        }
        public AppSettings2 GetProfile()
        {
            return profile;
        }
        public void SetProfile(AppSettings2 info)
        {
            profile = info;
        }
    }

    /// <summary>
    /// Multi-profile variant of Start for one to three entries. It validates every entry and slot
    /// before starting anything, sorts the entries by slot, and starts the process. It then
    /// collects each decrypted payload in turn, writes one combined config, waits for the tunnel,
    /// and verifies the same way Start does. Each failure marks Error and returns.
    /// </summary>
    public static void ConnectMultiple(List<ServerEntry> profiles)
    {
        TapAdapterRepair.WaitForRepair(1500);
        startTicks = NtpClock.GetUptimeMilliseconds();
        lastStepTicks = startTicks;
        lock (errorLinesLock) { errorLines.Clear(); }

        // A null list, an empty list, or more than three entries fails before the process is
        // started.
        if (profiles == null || profiles.Count == 0 || profiles.Count > 3)
        {
            MarkFailed();
            Log(LogType.Error, StringDecoder2.ResolveString(1901883770));
            return;
        }

        var slotsSeen = new HashSet<int>();
        foreach (var p in profiles)
        {
            if (p == null || p.GetProfile() == null ||
                string.IsNullOrEmpty(p.GetProfile().GetApiKey()) ||
                string.IsNullOrEmpty(p.GetProfile().GetEndpoint()) ||
                string.IsNullOrEmpty(p.GetProfile().GetToken()))
            {
                MarkFailed();
                Log(LogType.Error, StringDecoder2.ResolveString(1901885109));
                return;
            }
            // HashSet.Add returns false for a repeated slot, so slots [1, 3, 1] fail on the third
            // entry, while [3, 1] pass and are later sorted to [1, 3].
            if (p.Slot < 1 || p.Slot > 3 || !slotsSeen.Add(p.Slot))
            {
                MarkFailed();
                Log(LogType.Error, StringDecoder2.ResolveString(1901884946));
                return;
            }
        }

        // The sorted order determines which entry becomes the active slot:
        // WriteMultiProfileSettings uses the first entry, which has the lowest slot.
        var sorted = profiles.OrderBy(p => p.Slot).ToList();
        LogStep(StringDecoder2.ResolveString(1901885053));
        // hostList is built from sorted, so serverNames[i] and the payload collected at index i
        // match sorted[i].
        var hostList = sorted.Select(p => NormalizeServerName(p.GetProfile().GetToken())).ToList();
        LicenseValidator2.Activate();
        LogStep(StringDecoder2.ResolveString(1901885317));

        string error;
        if (!StartOpenVpnProcess(out error))
        {
            MarkFailed();
            Log(LogType.Error, error);
            return;
        }
        LogStep(StringDecoder2.ResolveString(1901885369));

        try
        {
            // Starts the chain at index 0 with one empty payload slot per entry. The combined
            // config is written only after the last payload arrives.
            SendProfilesSequentially(sorted, hostList, 0, new byte[sorted.Count][]);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, StringDecoder2.ResolveString(1901885380) + ex.Message);
            try { openVpnProcess?.Kill(); } catch { }
            MarkFailed();
            return;
        }

        LogStep(StringDecoder2.ResolveString(1901885227));
        // WaitForTunnel already marks Error and logs diagnostics when it returns false, so this
        // only returns.
        if (!WaitForTunnel())
        {
            return;
        }
        LogStep(StringDecoder2.ResolveString(1901885251));
        Log(LogType.Info, StringDecoder2.ResolveString(1901885280));
        NotifyStatus(StringDecoder2.ResolveString(1901969768));

        WindowsVersion version = WindowsVersionInfo.GetWindowsVersion();
        bool verified = version == WindowsVersion.WindowsServer2012 || version == WindowsVersion.WindowsServer2012R2
            ? VerifyLegacyConnection()
            : VerifyConnection();
        if (!verified && ProgramHelpers.GetConnectionState() != VPNConnectionState.Error)
        {
            MarkFailed();
            Stop();
        }
    }

    /// <summary>
    /// Startup used by ConnectMultiple. It does the same executable lookup and environment change
    /// as Start, but reports failure as false with a message instead of marking state, leaving the
    /// caller to mark Error and log. Adding the process to ChildProcessJob is best-effort.
    /// </summary>
    private static bool StartOpenVpnProcess(out string error)
    {
        error = null;
        string platformDir = Environment.Is64BitProcess ? StringDecoder2.ResolveString(1901899212) : StringDecoder2.ResolveString(1901899190);
        string openVpnDir = Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), platformDir);
        string bin = Path.Combine(openVpnDir, StringDecoder2.ResolveString(1901899226));
        if (!File.Exists(bin))
        {
            error = StringDecoder2.ResolveString(1901884607) + bin;
            return false;
        }

        Environment.SetEnvironmentVariable(StringDecoder2.ResolveString(1901899052), openVpnDir + StringDecoder2.ResolveString(1901984018) + Environment.GetEnvironmentVariable(StringDecoder2.ResolveString(1901899052)));
        LogStep(StringDecoder2.ResolveString(1901884662));

        try
        {
            openVpnProcess = new Process();
            openVpnProcess.StartInfo.FileName = bin;
            openVpnProcess.StartInfo.Arguments = StringDecoder2.ResolveString(1901899102);
            openVpnProcess.StartInfo.WorkingDirectory = openVpnDir;
            openVpnProcess.StartInfo.CreateNoWindow = true;
            openVpnProcess.StartInfo.UseShellExecute = false;
            openVpnProcess.StartInfo.RedirectStandardInput = true;
            openVpnProcess.StartInfo.RedirectStandardOutput = true;
            openVpnProcess.StartInfo.RedirectStandardError = true;
            openVpnProcess.OutputDataReceived += OnOutputIgnored;
            openVpnProcess.ErrorDataReceived += OnErrorData;
            NotifyStatus(StringDecoder2.ResolveString(1901970067));
            openVpnProcess.Start();
            try
            {
                ChildProcessJob.AddProcess(openVpnProcess);
            }
            catch (Exception)
            {
            }
            openVpnProcess.BeginOutputReadLine();
            openVpnProcess.BeginErrorReadLine();
            return true;
        }
        catch (Exception ex)
        {
            error = StringDecoder2.ResolveString(1901892711) + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Same event-plus-poll wait as in Start, capped at 5000 ms. It returns false, after
    /// diagnostics and MarkFailed, only when the process is missing or has exited. A running
    /// process without the address still returns true and leaves the decision to verification.
    /// </summary>
    private static bool WaitForTunnel()
    {
        bool ready = false;
        Stopwatch waitWatch = Stopwatch.StartNew();
        using (ManualResetEventSlim readySignal = new ManualResetEventSlim(false))
        {
            NetworkAddressChangedEventHandler handler = (sender, args) =>
            {
                if (HasAssignedAddress(GetAdapterName()))
                {
                    readySignal.Set();
                }
            };
            NetworkChange.NetworkAddressChanged += handler;
            try
            {
                if (HasAssignedAddress(GetAdapterName()))
                {
                    readySignal.Set();
                }
                while (waitWatch.ElapsedMilliseconds < 5000L)
                {
                    if (readySignal.Wait(200))
                    {
                        ready = true;
                        break;
                    }
                    if (openVpnProcess == null || openVpnProcess.HasExited)
                    {
                        break;
                    }
                    if (HasAssignedAddress(GetAdapterName()))
                    {
                        ready = true;
                        break;
                    }
                }
            }
            finally
            {
                NetworkChange.NetworkAddressChanged -= handler;
            }
        }
        waitWatch.Stop();
        LogBuffer.Write(LogType.Info, string.Format(StringDecoder2.ResolveString(1901884432), waitWatch.ElapsedMilliseconds, ready));

        LogStep(StringDecoder2.ResolveString(1901884827));
        Process current = openVpnProcess;
        if (current == null)
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901884837));
            DumpFailureDiagnostics(null, StringDecoder2.ResolveString(1901884678));
            MarkFailed();
            return false;
        }
        if (current.HasExited)
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901884722));
            DumpFailureDiagnostics(current, StringDecoder2.ResolveString(1901886123));
            MarkFailed();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Recursive chain. It decrypts the profile at index through DecryptAndDeliver, stores the
    /// delivered bytes, and recurses from inside the callback, so the combined config is written
    /// within the innermost callback. Example with two entries: decrypt 0, store, decrypt 1, store;
    /// index 2 then reaches the base case and writes. If DecryptAndDeliver does not invoke the
    /// callback, the chain stops there and nothing is written.
    /// </summary>
    private static void SendProfilesSequentially(List<ServerEntry> profiles, List<string> serverNames, int index, byte[][] payloads)
    {
        if (index >= profiles.Count)
        {
            WriteMultiProfileConfig(openVpnProcess, profiles, serverNames, payloads);
            return;
        }
        SecureCipher.DecryptAndDeliver(profiles[index].GetProfile().GetApiKey(), payload =>
        {
            payloads[index] = payload;
            SendProfilesSequentially(profiles, serverNames, index + 1, payloads);
        });
    }

    /// <summary>
    /// Same render-then-send pattern as WriteProfileConfig, with a 4096-byte initial buffer. Each
    /// payload is decoded to characters first, and in finally every decoded array that was created,
    /// along with the rendered buffer, is zeroed.
    /// </summary>
    private static void WriteMultiProfileConfig(Process process, List<ServerEntry> profiles, List<string> serverNames, byte[][] payloads)
    {
        char[][] payloadChars = null;
        MemoryStream buffer = null;
        byte[] bytes = null;
        try
        {
            payloadChars = new char[profiles.Count][];
            for (int i = 0; i < profiles.Count; i++)
            {
                payloadChars[i] = Encoding.UTF8.GetChars(payloads[i]);
            }
            buffer = new MemoryStream(4096);
            StreamWriter writer = new StreamWriter(buffer, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 4096, leaveOpen: true);
            try
            {
                WriteMultiProfileSettings(writer, profiles, serverNames, payloadChars);
                writer.Flush();
            }
            finally
            {
                writer.Dispose();
            }
            bytes = buffer.GetBuffer();
            int length = (int)buffer.Length;
            Stream input = process.StandardInput.BaseStream;
            input.Write(bytes, 0, length);
            input.Flush();
            process.StandardInput.Close();
        }
        finally
        {
            if (payloadChars != null)
            {
                for (int i = 0; i < payloadChars.Length; i++)
                {
                    if (payloadChars[i] != null)
                    {
                        Array.Clear(payloadChars[i], 0, payloadChars[i].Length);
                    }
                }
            }
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
            if (buffer != null)
            {
                try
                {
                    buffer.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Renders the combined config. The first, lowest slot is written as the active one. Then each
    /// entry's slot number, quoted endpoint, port, quoted server name and escaped payload are
    /// written, followed by the MultiProfileFormatter section built from the slot list. Unlike
    /// WriteProfileSettings, it does not use ConfigTemplate or write a template cipher name.
    /// </summary>
    private static void WriteMultiProfileSettings(StreamWriter writer, List<ServerEntry> profiles, List<string> serverNames, char[][] payloads)
    {
        writer.Write(StringDecoder2.ResolveString(1901892460));
        string slotPrefix = StringDecoder2.ResolveString(1901886158);
        // Example: slots [2, 3] give an active value of slotPrefix followed by "2".
        string activeSlot = slotPrefix + profiles[0].Slot.ToString();
        writer.Write(StringDecoder2.ResolveString(1901891747));
        writer.Write(StringDecoder2.ResolveString(1901889240));
        writer.Write(StringDecoder2.ResolveString(1901886168));
        writer.Write(activeSlot);
        writer.Write(StringDecoder2.ResolveString(1901885983));
        writer.Write(StringDecoder2.ResolveString(1901893382));
        writer.Write(StringDecoder2.ResolveString(1901889061));
        writer.Write(StringDecoder2.ResolveString(1901891612));
        WindowsVersion version = WindowsVersionInfo.GetWindowsVersion();
        // The driver name follows the same Windows-version rule as the other config writers.
        string driverName = version == WindowsVersion.WindowsServer2012 || version == WindowsVersion.WindowsServer2012R2
            ? StringDecoder2.ResolveString(1901891622)
            : StringDecoder2.ResolveString(1901891627);
        writer.Write(StringDecoder2.ResolveString(1901891910));
        writer.Write(StringDecoder2.ResolveString(1901891946));
        writer.Write(StringDecoder2.ResolveString(1901891966));
        writer.Write(StringDecoder2.ResolveString(1901893248));
        writer.Write(StringDecoder2.ResolveString(1901893287));
        writer.Write(StringDecoder2.ResolveString(1901893316));
        writer.Write(StringDecoder2.ResolveString(1901893347));
        writer.Write(StringDecoder2.ResolveString(1901893177) + driverName + StringDecoder2.ResolveString(1901893193));
        writer.Write(StringDecoder2.ResolveString(1901893184) + 1420.ToString());
        writer.Write(StringDecoder2.ResolveString(1901893203));
        writer.Write(StringDecoder2.ResolveString(1901893225));
        for (int i = 0; i < profiles.Count; i++)
        {
            // The separator goes before every entry except the first, so n entries get n - 1
            // separators.
            if (i > 0)
            {
                writer.Write(StringDecoder2.ResolveString(1901978992));
            }
            ServerEntry entry = profiles[i];
            writer.Write(StringDecoder2.ResolveString(1901977894));
            writer.Write(StringDecoder2.ResolveString(1901889132));
            writer.Write(StringDecoder2.ResolveString(1901885974) + entry.Slot.ToString() + StringDecoder2.ResolveString(1901893193));
            writer.Write(StringDecoder2.ResolveString(1901889426));
            WriteQuoted(writer, entry.GetProfile().GetEndpoint());
            writer.Write(StringDecoder2.ResolveString(1901978992));
            writer.Write(StringDecoder2.ResolveString(1901889442));
            writer.Write(entry.GetProfile().GetPort());
            writer.Write(StringDecoder2.ResolveString(1901978992));
            writer.Write(StringDecoder2.ResolveString(1901889461));
            WriteQuoted(writer, serverNames[i]);
            writer.Write(StringDecoder2.ResolveString(1901978992));
            writer.Write(StringDecoder2.ResolveString(1901889477));
            WriteEscaped(writer, payloads[i]);
            writer.Write(StringDecoder2.ResolveString(1901982134));
            writer.Write(StringDecoder2.ResolveString(1901977918));
        }
        writer.Write(StringDecoder2.ResolveString(1901886009));
        writer.Write(StringDecoder2.ResolveString(1901893382));
        // The formatter is built from the slot numbers in sorted order, matching the order of the
        // entries written above.
        MultiProfileFormatter formatter = MultiProfileFormatter.Create(profiles.Select(p => p.Slot).ToList());
        writer.Write(StringDecoder2.ResolveString(1901893405));
        writer.Write(StringDecoder2.ResolveString(1901893421));
        writer.Write(StringDecoder2.ResolveString(1901889514));
        writer.Write(StringDecoder2.ResolveString(1901889520));
        formatter.WriteTo(writer, WriteQuoted);
        writer.Write(StringDecoder2.ResolveString(1901893382));
        writer.Write(StringDecoder2.ResolveString(1901893461));
        writer.Write(StringDecoder2.ResolveString(1901886033));
        writer.Write(StringDecoder2.ResolveString(1901977918));
        // Logs either the overrides or a no-override line. Neither changes the rendered text.
        if (formatter.HasOverrides())
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901886074) + formatter.DescribeOverrides());
        }
        else
        {
            Log(LogType.Info, StringDecoder2.ResolveString(1901886351));
        }
        writer.Write(StringDecoder2.ResolveString(1901977918));
    }
}

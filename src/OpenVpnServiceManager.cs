/*
 * Installs, monitors and removes a VPN tunnel that runs as a Windows service, driving an external
 * service tool and a command-line tool from the configured install directory. InstallProfile tears
 * down any earlier tunnel, writes a generated config file, records the tunnel name and config path
 * as shared state under stateLock, starts the tool and waits for the service to report Running.
 * DisconnectInternal reverses this with the same tool, falls back to ServiceController, deletes
 * the config file and clears the state. Traffic is counted either by a one-second timer over
 * adapter IPv4 statistics or by parsing tab-separated output of the command-line tool. Progress
 * goes to registered listeners, and diagnostics go to LogBuffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using OpenVPNUtils;
internal static class OpenVpnServiceManager
{
    /// <summary>
    /// Multicast delegate of status listeners. It is swapped only through the compare-exchange
    /// loops below, so it is never locked.
    /// </summary>
    private static Action<string> logListeners;
    private static IStatusReporter statusHandler;
    /// <summary>
    /// Sampling timer created by StartTrafficMonitor and disposed by StopTrafficMonitor. It is
    /// replaced or cleared only under trafficLock.
    /// </summary>
    private static Timer trafficTimer;
    /// <summary>
    /// Adapter counter values from the previous sample. Each tick's delta is measured against
    /// these.
    /// </summary>
    private static long lastBytesSent;
    private static long lastBytesReceived;
    /// <summary>
    /// Running session totals, reset to zero whenever a new monitor starts.
    /// </summary>
    private static long totalBytesSent;
    private static long totalBytesReceived;
    /// <summary>
    /// Guards activeTunnel and activeConfigPath. Every write sets or clears the two together, so
    /// readers see a matching pair.
    /// </summary>
    private static readonly object stateLock = new object();
    /// <summary>
    /// Sanitized name of the tunnel in use, or null when none is active. A non-null value is what
    /// lets disconnect, monitoring and status queries act.
    /// </summary>
    private static string activeTunnel = null;
    private static string activeConfigPath = null;
    private static readonly object trafficLock = new object();
    /// <summary>
    /// Adds a listener without a lock. Delegates are immutable, so Combine builds a new list and
    /// CompareExchange publishes it only if no other thread changed the field since it was read.
    /// Otherwise the loop retries with the newer value.
    /// </summary>
    public static void AddLogListener(Action<string> listener)
    {
        Action<string> current = OpenVpnServiceManager.logListeners;
        while (true)
        {
            Action<string> expected = current;
            Action<string> value = (Action<string>)Delegate.Combine(expected, listener);
            current = Interlocked.CompareExchange<Action<string>>(ref OpenVpnServiceManager.logListeners, value, expected);
            if (current == expected)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Mirrors AddLogListener with Delegate.Remove. Removing a listener that was never added leaves
    /// the list unchanged but still completes the exchange.
    /// </summary>
    public static void RemoveLogListener(Action<string> listener)
    {
        Action<string> current = OpenVpnServiceManager.logListeners;
        while (true)
        {
            Action<string> expected = current;
            Action<string> value = (Action<string>)Delegate.Remove(expected, listener);
            current = Interlocked.CompareExchange<Action<string>>(ref OpenVpnServiceManager.logListeners, value, expected);
            if (current == expected)
            {
                break;
            }
        }
    }

    public static void SetStatusHandler(IStatusReporter handler)
    {
        OpenVpnServiceManager.statusHandler = handler;
    }

    /// <summary>
    /// Writes only to LogBuffer. Listeners never receive these messages, only the status strings
    /// passed to NotifyListeners.
    /// </summary>
    private static void Log(OpenVPNUtils.LogType type, string message)
    {
        LogBuffer.Write(type, message);
    }

    /// <summary>
    /// Reads the field once, so a concurrent Add or Remove cannot change the list mid-call. An
    /// exception from any listener is swallowed so a status update cannot abort an install or
    /// disconnect, though it skips the listeners after it in the list.
    /// </summary>
    private static void NotifyListeners(string status)
    {
        try
        {
            Action<string> listeners = OpenVpnServiceManager.logListeners;
            if (listeners != null) listeners(status);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True only when a tunnel is recorded and its service currently reports Running. A recorded
    /// tunnel whose service has stopped counts as not connected.
    /// </summary>
    public static bool IsConnected()
    {
        lock (OpenVpnServiceManager.stateLock)
        {
            return OpenVpnServiceManager.activeTunnel != null && OpenVpnServiceManager.IsServiceRunning(OpenVpnServiceManager.activeTunnel);
        }
    }

    public static string GetActiveProfile()
    {
        lock (OpenVpnServiceManager.stateLock)
        {
            return OpenVpnServiceManager.activeTunnel;
        }
    }

    /// <summary>
    /// Builds a folder under the common application data directory. Creation failures are ignored
    /// and the path is still returned, so a later file write reports the real error.
    /// </summary>
    private static string GetConfigDirectory()
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringDecoder2.ResolveString(1901984432), StringDecoder2.ResolveString(1901979313));
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch
        {
        }
        return directory;
    }

    /// <summary>
    /// Picks a folder by whether the operating system is 64-bit. On Windows 7 it adds one more
    /// subfolder beneath it.
    /// </summary>
    private static string GetPlatformFolder()
    {
        string folder = (Environment.Is64BitOperatingSystem ? StringDecoder2.ResolveString(1901899212) : StringDecoder2.ResolveString(1901899190));
        if (WindowsVersionInfo.GetWindowsVersion() == WindowsVersion.Windows7)
        {
            return Path.Combine(folder, StringDecoder2.ResolveString(1901945292));
        }
        return folder;
    }

    /// <summary>
    /// Both tool paths are install dir, platform folder and file name; they differ only in the file
    /// name.
    /// </summary>
    private static string GetServiceToolPath()
    {
        return Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), OpenVpnServiceManager.GetPlatformFolder(), StringDecoder2.ResolveString(1901858403));
    }

    private static string GetCliToolPath()
    {
        return Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), OpenVpnServiceManager.GetPlatformFolder(), StringDecoder2.ResolveString(1901858384));
    }

    /// <summary>
    /// Produces the config text in two blocks separated by a blank line. A null profile or info
    /// throws ArgumentNullException, a missing options object falls back to defaults, and a blank
    /// Title, Version or Publisher throws InvalidOperationException. Optional lines are omitted
    /// when their value is blank or not positive; for example, MtuSize 0 drops the MTU line while
    /// the default 1420 keeps it.
    /// </summary>
    public static string BuildConfigText(OpenVpnServiceManager.VpnProfile profile, OpenVpnServiceManager.PackageInfo info, OpenVpnServiceManager.ConfigOptions options)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902086043));
        }
        if (info == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902086032));
        }
        if (options == null)
        {
            options = new OpenVpnServiceManager.ConfigOptions();
        }
        if (string.IsNullOrWhiteSpace(info.Title))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1902086061));
        }
        if (string.IsNullOrWhiteSpace(info.Version))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1902085922));
        }
        if (string.IsNullOrWhiteSpace(info.Publisher))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1902085999));
        }
        StringBuilder builder = new StringBuilder(StringDecoder2.ResolveString(1902085278));
        builder.AppendLine();
        builder.AppendLine(StringDecoder2.ResolveString(1902085292) + info.Title.Trim());
        builder.AppendLine(StringDecoder2.ResolveString(1902085296) + info.Publisher.Trim());
        if (!string.IsNullOrWhiteSpace(options.Description))
        {
            builder.AppendLine(StringDecoder2.ResolveString(1902085319) + options.Description.Trim());
        }
        if (options.MtuSize > 0)
        {
            builder.AppendLine(string.Format(StringDecoder2.ResolveString(1902085330), options.MtuSize));
        }
        builder.AppendLine();
        builder.AppendLine(StringDecoder2.ResolveString(1902085346));
        builder.AppendLine(StringDecoder2.ResolveString(1902085373) + info.Version.Trim());
        if (!string.IsNullOrWhiteSpace(info.LegacyTitle))
        {
            builder.AppendLine(StringDecoder2.ResolveString(1902085122) + info.LegacyTitle.Trim());
        }
        // ConfigFile is appended untrimmed, while Device is trimmed and so must not be null.
        builder.AppendLine(StringDecoder2.ResolveString(1902085140) + profile.ConfigFile);
        builder.AppendLine(StringDecoder2.ResolveString(1902085178) + options.Device.Trim());
        if (options.KeepAliveInterval > 0)
        {
            builder.AppendLine(string.Format(StringDecoder2.ResolveString(1902085198), options.KeepAliveInterval));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Maps a profile name to a tunnel and file name through two regex replacements, then trims
    /// underscores from both ends. Null, blank, or a name that reduces to nothing yields the same
    /// fallback string. Results longer than 50 characters are cut, so a 70-character result keeps
    /// its first 50.
    /// </summary>
    public static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return StringDecoder2.ResolveString(1902085230);
        }
        string result = Regex.Replace(name, StringDecoder2.ResolveString(1902085246), StringDecoder2.ResolveString(1901975329));
        result = Regex.Replace(result, StringDecoder2.ResolveString(1902085504), StringDecoder2.ResolveString(1901975329)).Trim(new char[] { '_' });
        if (string.IsNullOrEmpty(result))
        {
            result = StringDecoder2.ResolveString(1902085230);
        }
        if (result.Length > 50)
        {
            result = result.Substring(0, 50);
        }
        return result;
    }

    /// <summary>
    /// Runs a process hidden, collecting stdout and stderr through async handlers. ExitCode stays
    /// -1 on timeout or when start throws; the exception text goes to ErrorMessage and TimedOut
    /// marks a kill. Output fields are filled in finally, so they hold whatever arrived even after
    /// a failure.
    /// </summary>
    private static OpenVpnServiceManager.ProcessResult RunProcess(string fileName, string arguments, int timeoutMilliseconds)
    {
        OpenVpnServiceManager.ProcessResult result = new OpenVpnServiceManager.ProcessResult
        {
            ExitCode = -1
        };
        ProcessStartInfo processStartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        StringBuilder output = new StringBuilder();
        StringBuilder error = new StringBuilder();
        Process process = null;
        try
        {
            process = new Process();
            process.StartInfo = processStartInfo;
            process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs args)
            {
                if (args.Data != null)
                {
                    output.AppendLine(args.Data);
                }
            };
            process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs args)
            {
                if (args.Data != null)
                {
                    error.AppendLine(args.Data);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // After a timed wait succeeds, the parameterless WaitForExit waits for the async
            // output handlers to finish. Without it, the last lines could be missing from the
            // buffers.
            if (process.WaitForExit(timeoutMilliseconds))
            {
                process.WaitForExit();
                result.ExitCode = process.ExitCode;
            }
            else
            {
                result.TimedOut = true;
                try
                {
                    // Kill may throw if the process exits between the timeout and this call. That
                    // is ignored because TimedOut is already set.
                    process.Kill();
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.Output = output.ToString().Trim();
            result.Error = error.ToString().Trim();
            try
            {
                if (process != null) process.Dispose();
            }
            catch
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Writes a one-line summary at Debug level, then stdout as Debug. Stderr and any start
    /// exception are written as Error, and each part is skipped when empty.
    /// </summary>
    private static void LogProcessResult(string label, OpenVpnServiceManager.ProcessResult result)
    {
        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, string.Format(StringDecoder2.ResolveString(1902085535), label, result.ExitCode, result.TimedOut));
        if (!string.IsNullOrEmpty(result.Output))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, label + StringDecoder2.ResolveString(1902085565) + result.Output);
        }
        if (!string.IsNullOrEmpty(result.Error))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, label + StringDecoder2.ResolveString(1902085581) + result.Error);
        }
        if (!string.IsNullOrEmpty(result.ErrorMessage))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, label + StringDecoder2.ResolveString(1902085597) + result.ErrorMessage);
        }
    }

    /// <summary>
    /// Returns true only after the service reaches Running within 10 seconds. Null profile or info
    /// is logged and returns false without notifying. Any earlier tunnel is torn down first without
    /// disconnect notifications, and each failure after that point sends the same failure status to
    /// listeners.
    /// </summary>
    public static bool InstallProfile(OpenVpnServiceManager.VpnProfile profile, OpenVpnServiceManager.PackageInfo info, OpenVpnServiceManager.ConfigOptions options)
    {
        if (profile == null)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902085602));
            return false;
        }
        if (info == null)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902085385));
            return false;
        }
        if (options == null)
        {
            options = new OpenVpnServiceManager.ConfigOptions();
        }
        OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970067));
        try
        {
            // Clears any tunnel left from a previous install before its state is overwritten
            // below. A failure here is only a warning, so the install still proceeds.
            OpenVpnServiceManager.DisconnectInternal(false);
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902085394) + ex.Message);
        }
        string tunnelName = OpenVpnServiceManager.SanitizeName(profile.Name);
        string configPath = Path.Combine(OpenVpnServiceManager.GetConfigDirectory(), tunnelName + StringDecoder2.ResolveString(1902085445));
        string configText;
        try
        {
            configText = OpenVpnServiceManager.BuildConfigText(profile, info, options);
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902085457) + ex.Message);
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969921));
            return false;
        }
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark. An existing file with
            // the same sanitized name is overwritten.
            File.WriteAllText(configPath, configText, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902085502) + configPath + StringDecoder2.ResolveString(1902086786) + ex.Message);
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969921));
            return false;
        }
        OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970109));
        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902086802));
        try
        {
            // Only logs; the install continues whether or not Version equals LegacyTitle.
            if (!string.IsNullOrEmpty(info.Version) && info.Version == info.LegacyTitle)
            {
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902086851));
            }
        }
        catch
        {
        }
        string toolPath = OpenVpnServiceManager.GetServiceToolPath();
        if (!File.Exists(toolPath))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902087145) + toolPath);
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969921));
            return false;
        }
        OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970114));
        // State is recorded before the tool runs, so IsConnected, a concurrent disconnect and the
        // rollback paths all see this tunnel while installation is in progress. Each failure path
        // below resets both fields.
        lock (OpenVpnServiceManager.stateLock)
        {
            OpenVpnServiceManager.activeTunnel = tunnelName;
            OpenVpnServiceManager.activeConfigPath = configPath;
        }
        // The elevated run allows 15 seconds. Any result other than 1 sends control to the
        // non-elevated retry with identical arguments, whose own exit code 0 is required.
        int exitCode = ProgramHelpers.RunElevatedProcess(toolPath, StringDecoder2.ResolveString(1902086952) + configPath + StringDecoder2.ResolveString(1901982134), 15000);
        if (exitCode != 1)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, string.Format(StringDecoder2.ResolveString(1902086986), exitCode));
            OpenVpnServiceManager.ProcessResult result = OpenVpnServiceManager.RunProcess(toolPath, StringDecoder2.ResolveString(1902086952) + configPath + StringDecoder2.ResolveString(1901982134), 15000);
            OpenVpnServiceManager.LogProcessResult(StringDecoder2.ResolveString(1902087009), result);
            // A timeout leaves ExitCode at -1, so it already fails the first test; TimedOut is
            // checked as well.
            if (result.ExitCode != 0 || result.TimedOut)
            {
                lock (OpenVpnServiceManager.stateLock)
                {
                    OpenVpnServiceManager.activeTunnel = null;
                    OpenVpnServiceManager.activeConfigPath = null;
                }
                OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969921));
                return false;
            }
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902086302));
        }
        OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970153));
        // The tool's result alone is not trusted. The service itself must reach Running, polled
        // every 250 ms for up to 10 seconds.
        if (!OpenVpnServiceManager.WaitForServiceStatus(tunnelName, ServiceControllerStatus.Running, 10000))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902086373) + tunnelName + StringDecoder2.ResolveString(1902086150));
            // Logs the service's last status for diagnosis. An exception here, such as when no
            // service with that name exists, is logged and does not stop the rollback.
            try
            {
                ServiceController service = new ServiceController(OpenVpnServiceManager.GetServiceName(tunnelName));
                try
                {
                    service.Refresh();
                    OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, string.Format(StringDecoder2.ResolveString(1902086177), service.Status, service.ServiceName));
                }
                finally
                {
                    service.Dispose();
                }
            }
            catch (Exception ex)
            {
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902086237) + ex.Message);
            }
            try
            {
                // Runs the same tool command that DisconnectInternal uses, so a half-installed
                // service does not linger. Its result is ignored.
                ProgramHelpers.RunElevatedProcess(toolPath, StringDecoder2.ResolveString(1902086586) + tunnelName + StringDecoder2.ResolveString(1901982134), 10000);
            }
            catch
            {
            }
            lock (OpenVpnServiceManager.stateLock)
            {
                OpenVpnServiceManager.activeTunnel = null;
                OpenVpnServiceManager.activeConfigPath = null;
            }
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969921));
            return false;
        }
        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902086618) + tunnelName);
        OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970161));
        return true;
    }

    /// <summary>
    /// Public entry that sends the disconnecting and disconnected statuses. InstallProfile calls
    /// the internal form without them.
    /// </summary>
    public static bool Disconnect()
    {
        return OpenVpnServiceManager.DisconnectInternal(true);
    }

    /// <summary>
    /// Each path that returns yields true, including when no tunnel is active; in that case it
    /// sweeps leftover services instead. The state is copied under the lock and then released, so
    /// the slow tool and service calls run without holding stateLock.
    /// </summary>
    private static bool DisconnectInternal(bool notify)
    {
        string tunnelName;
        string configPath;
        lock (OpenVpnServiceManager.stateLock)
        {
            tunnelName = OpenVpnServiceManager.activeTunnel;
            configPath = OpenVpnServiceManager.activeConfigPath;
        }
        if (string.IsNullOrEmpty(tunnelName))
        {
            OpenVpnServiceManager.RemoveStaleServices();
            return true;
        }
        if (notify)
        {
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901970092));
        }
        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902086649) + tunnelName);
        try
        {
            // The monitor is stopped before the tunnel goes down, so the timer does not keep
            // sampling an adapter that is disappearing.
            OpenVpnServiceManager.StopTrafficMonitor();
        }
        catch
        {
        }
        string toolPath = OpenVpnServiceManager.GetServiceToolPath();
        if (File.Exists(toolPath))
        {
            // A result other than 1 from the elevated tool falls back to stopping the service
            // directly through ServiceController. If the tool file is missing, neither runs, and
            // only the wait below follows.
            int exitCode = ProgramHelpers.RunElevatedProcess(toolPath, StringDecoder2.ResolveString(1902086586) + tunnelName + StringDecoder2.ResolveString(1901982134), 10000);
            if (exitCode != 1)
            {
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, string.Format(StringDecoder2.ResolveString(1902086401), exitCode));
                OpenVpnServiceManager.StopService(tunnelName);
            }
        }
        // The result is ignored. Cleanup continues even if the service has not stopped within 5
        // seconds.
        OpenVpnServiceManager.WaitForServiceStatus(tunnelName, ServiceControllerStatus.Stopped, 5000);
        if (!string.IsNullOrEmpty(configPath))
        {
            try
            {
                if (File.Exists(configPath))
                {
                    File.Delete(configPath);
                }
            }
            catch
            {
            }
        }
        // State is cleared last, after the file deletion, so the pair stays consistent for readers
        // until teardown ends.
        lock (OpenVpnServiceManager.stateLock)
        {
            OpenVpnServiceManager.activeTunnel = null;
            OpenVpnServiceManager.activeConfigPath = null;
        }
        if (notify)
        {
            OpenVpnServiceManager.NotifyListeners(StringDecoder2.ResolveString(1901969948));
        }
        return true;
    }

    /// <summary>
    /// RemoveStaleServices matches services by this same prefix, case-insensitively, so the two
    /// must stay in step.
    /// </summary>
    private static string GetServiceName(string tunnelName)
    {
        return StringDecoder2.ResolveString(1901863815) + tunnelName;
    }

    /// <summary>
    /// Any failure, including a service that does not exist, reads as not running.
    /// </summary>
    private static bool IsServiceRunning(string tunnelName)
    {
        try
        {
            ServiceController service = new ServiceController(OpenVpnServiceManager.GetServiceName(tunnelName));
            try
            {
                service.Refresh();
                return service.Status == ServiceControllerStatus.Running;
            }
            finally
            {
                if (service != null) service.Dispose();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls every 250 ms until the status matches or the timeout passes. A fresh controller is
    /// made per poll, so each check sees current data. When querying throws while Stopped is
    /// awaited, the service is treated as gone and the wait succeeds at once; for Running, errors
    /// just keep polling.
    /// </summary>
    private static bool WaitForServiceStatus(string tunnelName, ServiceControllerStatus status, int timeoutMilliseconds)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds)
        {
            try
            {
                ServiceController serviceController = new ServiceController(OpenVpnServiceManager.GetServiceName(tunnelName));
                try
                {
                    serviceController.Refresh();
                    if (serviceController.Status == status)
                    {
                        return true;
                    }
                }
                finally
                {
                    if (serviceController != null) serviceController.Dispose();
                }
            }
            catch
            {
                if (status == ServiceControllerStatus.Stopped)
                {
                    return true;
                }
            }
            Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>
    /// Issues Stop only when the service is neither Stopped nor StopPending, and does not wait for
    /// it. Failures are logged as warnings.
    /// </summary>
    private static void StopService(string tunnelName)
    {
        try
        {
            ServiceController service = new ServiceController(OpenVpnServiceManager.GetServiceName(tunnelName));
            try
            {
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                }
            }
            finally
            {
                if (service != null) service.Dispose();
            }
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087832) + tunnelName + StringDecoder2.ResolveString(1902086786) + ex.Message);
        }
    }

    /// <summary>
    /// Finds every service whose name has the tunnel prefix and removes those with a config file in
    /// the config directory. Services with no matching file are left running. The whole sweep is
    /// skipped when there are none or the service tool is missing.
    /// </summary>
    public static void RemoveStaleServices()
    {
        try
        {
            List<ServiceController> list = (from service in ServiceController.GetServices()
                                            where service.ServiceName != null && service.ServiceName.StartsWith(StringDecoder2.ResolveString(1901863815), StringComparison.OrdinalIgnoreCase)
                                            select service).ToList<ServiceController>();
            if (list.Count == 0)
            {
                return;
            }
            string toolPath = OpenVpnServiceManager.GetServiceToolPath();
            if (!File.Exists(toolPath))
            {
                return;
            }
            foreach (ServiceController serviceController in list)
            {
                // The tunnel name is taken from character 16 of the service name onward. It is
                // used both to locate the config file and as the tool argument.
                string tunnelName = serviceController.ServiceName.Substring(16);
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902087842) + tunnelName);
                try
                {
                    try
                    {
                        string configPath = Path.Combine(OpenVpnServiceManager.GetConfigDirectory(), tunnelName + StringDecoder2.ResolveString(1902085445));
                        if (!File.Exists(configPath))
                        {
                            // The continue still passes through the finally below, so the
                            // controller is disposed on every path.
                            continue;
                        }
                        ProgramHelpers.RunElevatedProcess(toolPath, StringDecoder2.ResolveString(1902086586) + tunnelName + StringDecoder2.ResolveString(1901982134), 10000);
                        try
                        {
                            File.Delete(configPath);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087874) + tunnelName + StringDecoder2.ResolveString(1902086786) + ex.Message);
                    }
                }
                finally
                {
                    try
                    {
                        serviceController.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087891) + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the caller's thread and may block about five seconds while the adapter appears: up
    /// to five lookups, one second apart. It does nothing without an active tunnel. Any earlier
    /// timer is stopped first, so only one sampler exists.
    /// </summary>
    public static void StartTrafficMonitor(Action<long, long, string, string> onSample)
    {
        Action<long, long, string, string> action = onSample;
        string tunnelName;
        lock (OpenVpnServiceManager.stateLock)
        {
            tunnelName = OpenVpnServiceManager.activeTunnel;
        }
        if (string.IsNullOrEmpty(tunnelName))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087924));
            return;
        }
        OpenVpnServiceManager.StopTrafficMonitor();
        NetworkInterface networkInterface = null;
        for (int i = 0; i < 5; i++)
        {
            networkInterface = OpenVpnServiceManager.FindTunnelInterface(tunnelName);
            if (networkInterface != null)
            {
                break;
            }
            Thread.Sleep(1000);
        }
        if (networkInterface == null)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902087738) + tunnelName + StringDecoder2.ResolveString(1901945541));
            return;
        }
        OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902088107) + networkInterface.Name);
        // The baseline is read under the lock before the timer starts, so the first tick measures
        // from the start and not from zero. The totals start at zero for this session.
        lock (OpenVpnServiceManager.trafficLock)
        {
            IPv4InterfaceStatistics ipv4Statistics = networkInterface.GetIPv4Statistics();
            OpenVpnServiceManager.lastBytesSent = ipv4Statistics.BytesSent;
            OpenVpnServiceManager.lastBytesReceived = ipv4Statistics.BytesReceived;
            OpenVpnServiceManager.totalBytesSent = 0L;
            OpenVpnServiceManager.totalBytesReceived = 0L;
            OpenVpnServiceManager.trafficTimer = new Timer(delegate (object state)
            {
                try
                {
                    IPv4InterfaceStatistics iPv4Statistics = networkInterface.GetIPv4Statistics();
                    long bytesSent = iPv4Statistics.BytesSent;
                    long bytesReceived = iPv4Statistics.BytesReceived;
                    // Deltas below zero, as after an adapter counter reset, are clamped to zero
                    // while the baseline still moves. For example, last 1000 and now 1500 adds
                    // 500; if it then reads 200, nothing is added and 200 becomes the baseline.
                    long sentDelta = bytesSent - OpenVpnServiceManager.lastBytesSent;
                    long receivedDelta = bytesReceived - OpenVpnServiceManager.lastBytesReceived;
                    if (sentDelta < 0L)
                    {
                        sentDelta = 0L;
                    }
                    if (receivedDelta < 0L)
                    {
                        receivedDelta = 0L;
                    }
                    OpenVpnServiceManager.totalBytesSent += sentDelta;
                    OpenVpnServiceManager.totalBytesReceived += receivedDelta;
                    OpenVpnServiceManager.lastBytesSent = bytesSent;
                    OpenVpnServiceManager.lastBytesReceived = bytesReceived;
                    string sentText = ProgramHelpers.FormatByteSize(OpenVpnServiceManager.totalBytesSent);
                    string receivedText = ProgramHelpers.FormatByteSize(OpenVpnServiceManager.totalBytesReceived);
                    Action<long, long, string, string> callback = action;
                    // The callback gets raw totals and their formatted text. It runs on a
                    // thread-pool thread, so UI code must marshal.
                    if (callback != null) callback(OpenVpnServiceManager.totalBytesSent, OpenVpnServiceManager.totalBytesReceived, sentText, receivedText);
                }
                catch (Exception)
                {
                }
            }, null, 1000, 1000);
        }
    }

    /// <summary>
    /// Can be called repeatedly; it logs only when a timer was actually disposed. Totals are kept,
    /// not reset, until the next start.
    /// </summary>
    public static void StopTrafficMonitor()
    {
        lock (OpenVpnServiceManager.trafficLock)
        {
            if (OpenVpnServiceManager.trafficTimer != null)
            {
                try
                {
                    OpenVpnServiceManager.trafficTimer.Dispose();
                }
                catch
                {
                }
                OpenVpnServiceManager.trafficTimer = null;
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902088160));
            }
        }
    }

    /// <summary>
    /// Prefers an Up adapter whose name equals the tunnel name, ignoring case. Otherwise it takes
    /// the first Up adapter whose description contains a fixed text. Enumeration errors return
    /// null, which the caller treats as not found.
    /// </summary>
    private static NetworkInterface FindTunnelInterface(string tunnelName)
    {
        try
        {
            NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface networkInterface = allNetworkInterfaces.FirstOrDefault((NetworkInterface adapter) => adapter.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase) && adapter.OperationalStatus == OperationalStatus.Up);
            if (networkInterface != null)
            {
                return networkInterface;
            }
            return allNetworkInterfaces.FirstOrDefault((NetworkInterface adapter) => adapter.OperationalStatus == OperationalStatus.Up && adapter.Description.IndexOf(StringDecoder2.ResolveString(1901970223), StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes diagnostics only; it changes no state. A failed run, including a 5-second timeout
    /// (ExitCode stays -1) or empty output, logs stderr as an error.
    /// </summary>
    public static void LogConnectionStatus()
    {
        string tunnelName;
        lock (OpenVpnServiceManager.stateLock)
        {
            tunnelName = OpenVpnServiceManager.activeTunnel;
        }
        if (string.IsNullOrEmpty(tunnelName))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087953));
            return;
        }
        string toolPath = OpenVpnServiceManager.GetCliToolPath();
        if (!File.Exists(toolPath))
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902088040) + toolPath);
            return;
        }
        try
        {
            OpenVpnServiceManager.ProcessResult result = OpenVpnServiceManager.RunProcess(toolPath, StringDecoder2.ResolveString(1902087343) + tunnelName + StringDecoder2.ResolveString(1902087354), 5000);
            if (result.ExitCode != 0 || string.IsNullOrEmpty(result.Output))
            {
                OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902087349) + result.Error);
            }
            else
            {
                string[] lines = result.Output.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Output is split into non-empty lines and then into tab fields. A first line with
                // at least three fields only logs a debug message.
                if (lines.Length >= 1 && lines[0].Split(new char[] { '\t' }).Length >= 3)
                {
                    OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902087384));
                }
                if (lines.Length >= 2)
                {
                    string[] fields = lines[1].Split(new char[] { '\t' });
                    if (fields.Length >= 7)
                    {
                        long lastHandshake = 0L;
                        // Field index 4 of the second line is read as a number. A value of 0 or
                        // text that does not parse leaves 0 and logs an error, while any other
                        // value logs Debug.
                        long.TryParse(fields[4], out lastHandshake);
                        if (lastHandshake == 0L)
                        {
                            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902087195));
                        }
                        else
                        {
                            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Debug, StringDecoder2.ResolveString(1902087276));
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Error, StringDecoder2.ResolveString(1902087595));
        }
    }

    /// <summary>
    /// Both outputs start at 0, and stay 0 when no tunnel is active or parsing fails. If the
    /// command-line tool is missing or throws, the adapter counters are used instead. Fewer than
    /// two lines or fewer than seven fields leave the zeros.
    /// </summary>
    public static void GetTrafficTotals(out long bytesReceived, out long bytesSent)
    {
        bytesReceived = 0L;
        bytesSent = 0L;
        string tunnelName;
        lock (OpenVpnServiceManager.stateLock)
        {
            tunnelName = OpenVpnServiceManager.activeTunnel;
        }
        if (string.IsNullOrEmpty(tunnelName))
        {
            return;
        }
        string toolPath = OpenVpnServiceManager.GetCliToolPath();
        if (!File.Exists(toolPath))
        {
            OpenVpnServiceManager.GetInterfaceTotals(tunnelName, out bytesReceived, out bytesSent);
            return;
        }
        try
        {
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = toolPath,
                Arguments = StringDecoder2.ResolveString(1902087343) + tunnelName + StringDecoder2.ResolveString(1902087354),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            try
            {
                if (process == null)
                {
                    return;
                }
                // Stdout is read to the end before waiting, so a full pipe buffer cannot block the
                // child. The 3-second wait therefore only covers exit after output closes.
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(3000))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                    }
                    return;
                }
                string[] lines = output.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2)
                {
                    return;
                }
                string[] fields = lines[1].Split(new char[] { '\t' });
                if (fields.Length < 7)
                {
                    return;
                }
                // From the second line's tab fields, index 5 is taken as received and index 6 as
                // sent. Values that do not parse become 0.
                long.TryParse(fields[5], out bytesReceived);
                long.TryParse(fields[6], out bytesSent);
            }
            finally
            {
                if (process != null) process.Dispose();
            }
        }
        catch (Exception ex)
        {
            OpenVpnServiceManager.Log(OpenVPNUtils.LogType.Warning, StringDecoder2.ResolveString(1902087585) + ex.Message);
            OpenVpnServiceManager.GetInterfaceTotals(tunnelName, out bytesReceived, out bytesSent);
        }
    }

    /// <summary>
    /// The match is broader than FindTunnelInterface: name, or either of two description texts,
    /// with no Up requirement. It returns the adapter's cumulative IPv4 counters, not the monitor's
    /// session totals. Any error leaves both at 0.
    /// </summary>
    private static void GetInterfaceTotals(string tunnelName, out long bytesReceived, out long bytesSent)
    {
        bytesReceived = 0L;
        bytesSent = 0L;
        try
        {
            NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault((NetworkInterface adapter) => adapter.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase) || adapter.Description.IndexOf(StringDecoder2.ResolveString(1901970223), StringComparison.OrdinalIgnoreCase) >= 0 || adapter.Description.IndexOf(StringDecoder2.ResolveString(1901975068), StringComparison.OrdinalIgnoreCase) >= 0);
            if (networkInterface == null)
            {
                return;
            }
            IPv4InterfaceStatistics ipv4Statistics = networkInterface.GetIPv4Statistics();
            bytesReceived = ipv4Statistics.BytesReceived;
            bytesSent = ipv4Statistics.BytesSent;
        }
        catch
        {
        }
    }
    /// <summary>
    /// BuildConfigText requires Title, Version and Publisher to be non-blank. LegacyTitle adds a
    /// line only when set.
    /// </summary>
    public sealed class PackageInfo
    {
        public string Title;
        public string LegacyTitle;
        public string Version;
        public string Publisher;
    }
    /// <summary>
    /// Defaults apply when callers pass null options. A MtuSize or KeepAliveInterval of zero or
    /// less omits that line from the config.
    /// </summary>
    public sealed class ConfigOptions
    {
        public string Device = StringDecoder2.ResolveString(1901979347);
        public string Description = StringDecoder2.ResolveString(1902085746);
        public int MtuSize = 1420;
        public int KeepAliveInterval = 25;
    }
    /// <summary>
    /// Name is passed through SanitizeName to form the tunnel, service and file names. ConfigFile
    /// is written verbatim into the config text.
    /// </summary>
    public sealed class VpnProfile
    {
        public int Id;
        public string Name;
        public string Remote;
        public string ConfigFile;
        public string Credentials;
    }
    /// <summary>
    /// Result of RunProcess. ExitCode is -1 unless the process exited within the timeout.
    /// </summary>
    private struct ProcessResult
    {
        public int ExitCode;
        public string Output;
        public string Error;
        public bool TimedOut;
        public string ErrorMessage;
    }
}

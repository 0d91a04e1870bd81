/*
 * Holds the settings, license and logging helpers used by a VPN client's panel. NetworkHelper maps
 * typed getters and setters onto AppSettings and LocalSettingsStore, and can reset the network
 * stack by running external commands. LicenseValidator decides from an account's fields and an
 * NTP-based clock whether paid features are available. ProxyConfigurator turns a Configuration
 * into a system proxy setting. EventReporter and LogBuffer route messages to a UI dialog and to a
 * bounded in-memory log that HiddenMessageForm feeds. Handler lists in NetworkHelper and LogBuffer
 * are static, shared process-wide and updated without locks.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics;
using JalraVia.Model;
using Views;

internal static class NetworkHelper
{
    /// <summary>
    /// Multicast delegate of subscribers notified when the proxy mode changes; only SetProxyMode
    /// invokes it.
    /// </summary>
    private static Action changedHandlers;

    /// <summary>
    /// Lock-free subscribe: each attempt combines into a snapshot and publishes it with
    /// CompareExchange, retrying if another thread replaced the list in between, so no concurrent
    /// add or remove is lost.
    /// </summary>
    public static void AddChangedHandler(Action rt)
    {
        Action action = changedHandlers;
        while (true)
        {
            Action action2 = action;
            Action a = (Action)Delegate.Combine(action2, rt);
            action = System.Threading.Interlocked.CompareExchange(ref changedHandlers, a, action2);
            if (action == action2)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Mirror of AddChangedHandler using Delegate.Remove; removing a handler that was never added
    /// leaves the list unchanged.
    /// </summary>
    public static void RemoveChangedHandler(Action rt)
    {
        Action action = changedHandlers;
        while (true)
        {
            Action action2 = action;
            Action a = (Action)Delegate.Remove(action2, rt);
            action = System.Threading.Interlocked.CompareExchange(ref changedHandlers, a, action2);
            if (action == action2)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Only the stored values 0, 1 and 3 pass through; anything else, such as 2 or -1, is reported
    /// as mode 0.
    /// </summary>
    public static int GetProxyMode()
    {
        int num = AppSettings.GetInstance().GetConnectCount();
        if (num == 0 || num == 1 || num == 3)
        {
            return num;
        }
        return 0;
    }

    /// <summary>
    /// The value is stored as given, with no range check, and is saved before subscribers run so
    /// they read the new value.
    /// </summary>
    public static void SetProxyMode(int value)
    {
        AppSettings.GetInstance().SetConnectCount(value);
        AppSettings.GetInstance().SaveStore();
        // Copying to a local first means a concurrent removal that empties the list cannot cause a
        // null call between the check and the invoke.
        Action action = changedHandlers;
        if (action != null)
        {
            action();
        }
    }

    /// <summary>
    /// Reads the value AppSettings exposes through GetLanguage.
    /// </summary>
    public static string GetProxyServer()
    {
        return AppSettings.GetInstance().GetLanguage();
    }

    public static void SetProxyServer(string value)
    {
        AppSettings.GetInstance().SetLanguage(value);
        AppSettings.GetInstance().SaveStore();
    }

    public static bool GetProxyEnabled()
    {
        return AppSettings.GetInstance().GetAutoConnect();
    }

    /// <summary>
    /// Failures while enabling or disabling auto-start are swallowed, so the stored flag can change
    /// even when the auto-start registration did not.
    /// </summary>
    public static void SetAutoStart(bool value)
    {
        AppSettings.GetInstance().SetAutoConnect(value);
        try
        {
            if (value)
            {
                ProgramHelpers.EnableAutoStart();
            }
            else
            {
                ProgramHelpers.DisableAutoStart();
            }
        }
        catch
        {
        }
    }

    public static bool GetProxyOverride()
    {
        return AppSettings.GetInstance().GetShowTips();
    }

    public static void SetProxyOverride(bool value)
    {
        AppSettings.GetInstance().SetShowTips(value);
        AppSettings.GetInstance().SaveStore();
    }

    public static string GetExceptions()
    {
        return AppSettings.GetInstance().GetProxyUser();
    }

    public static void SetExceptions(string value)
    {
        AppSettings.GetInstance().SetProxyUser(value);
        AppSettings.GetInstance().SaveStore();
    }

    /// <summary>
    /// Reads the value AppSettings exposes through GetHomeRegion.
    /// </summary>
    public static string GetPacUrl()
    {
        return AppSettings.GetInstance().GetHomeRegion();
    }

    /// <summary>
    /// After saving, the culture is re-applied; any error there is ignored and the saved value
    /// stays.
    /// </summary>
    public static void SetPacUrl(string value)
    {
        AppSettings.GetInstance().SetHomeRegion(value);
        AppSettings.GetInstance().SaveStore();
        try
        {
            ProgramHelpers.ApplyCulture();
        }
        catch
        {
        }
    }

    public static bool GetBypassLocal()
    {
        return AppSettings.GetInstance().IsUpdateEnabled();
    }

    public static void SetBypassLocal(bool value)
    {
        AppSettings.GetInstance().SetUpdateEnabled(value);
        AppSettings.GetInstance().SaveStore();
    }

    /// <summary>
    /// The settings below live in LocalSettingsStore under resolved keys rather than in
    /// AppSettings, and none of them calls SaveStore.
    /// </summary>
    public static bool GetNotifyEnabled()
    {
        return LocalSettingsStore.GetBool(StringDecoder2.ResolveString(1902108862), false);
    }

    public static void SetNotifyEnabled(bool value)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108862), value);
    }

    /// <summary>
    /// Defaults to true when the key is absent, unlike the other flags here.
    /// </summary>
    public static bool GetShowTray()
    {
        return LocalSettingsStore.GetBool(StringDecoder2.ResolveString(1902108867), true);
    }

    public static void SetShowTray(bool value)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108867), value);
    }

    /// <summary>
    /// The stored number is truncated to an int before clamping, so 2.9 gives 2 and a stored 0
    /// gives 1; the default when absent is 1.
    /// </summary>
    public static int GetRetryCount()
    {
        return Clamp((int)LocalSettingsStore.GetNumber(StringDecoder2.ResolveString(1902108880), 1.0), 1, 10);
    }

    /// <summary>
    /// Clamped on write as well, so storing 15 keeps 10.
    /// </summary>
    public static void SetRetryCount(int seconds)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108880), Clamp(seconds, 1, 10));
    }

    /// <summary>
    /// Same 1 to 10 range as the retry count, but with a default of 5 when the key is absent.
    /// </summary>
    public static int GetTimeoutSeconds()
    {
        return Clamp((int)LocalSettingsStore.GetNumber(StringDecoder2.ResolveString(1902108922), 5.0), 1, 10);
    }

    public static void SetTimeoutSeconds(int seconds)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108922), Clamp(seconds, 1, 10));
    }

    public static bool GetVerboseLogging()
    {
        return LocalSettingsStore.GetBool(StringDecoder2.ResolveString(1902108675), false);
    }

    public static void SetVerboseLogging(bool enabled)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108675), enabled);
    }

    public static bool GetDebugLogging()
    {
        return LocalSettingsStore.GetBool(StringDecoder2.ResolveString(1902108692), false);
    }

    public static void SetDebugLogging(bool enabled)
    {
        LocalSettingsStore.SetValue(StringDecoder2.ResolveString(1902108692), enabled);
    }

    /// <summary>
    /// Inclusive bounds: with lo 1 and hi 10, 0 becomes 1, 11 becomes 10 and 7 stays 7.
    /// </summary>
    private static int Clamp(int value, int lo, int hi)
    {
        if (value < lo)
        {
            return lo;
        }
        if (value > hi)
        {
            return hi;
        }
        return value;
    }

    /// <summary>
    /// Returns the number of commands that failed or timed out, since each RunCommand adds 1 on
    /// failure and 0 on success; 0 means every step succeeded.
    /// </summary>
    public static int ResetNetworkStack()
    {
        int num = 0;
        num += RunCommand(StringDecoder2.ResolveString(1901970537), StringDecoder2.ResolveString(1901970554));
        num += RunCommand(StringDecoder2.ResolveString(1901970826), StringDecoder2.ResolveString(1901970822));
        // Per-interface commands run only for Wi-Fi and Ethernet adapters that are currently up;
        // other adapters are skipped.
        NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface networkInterface in allNetworkInterfaces)
        {
            if ((networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                // Quotes are stripped because the name is spliced between fixed argument
                // fragments, and a quote in it would split the argument.
                string interfaceName = (networkInterface.Name ?? string.Empty).Replace("\"", string.Empty);
                num += RunCommand(StringDecoder2.ResolveString(1901970826), StringDecoder2.ResolveString(1901970858) + interfaceName + StringDecoder2.ResolveString(1901970869));
                num += RunCommand(StringDecoder2.ResolveString(1901970826), StringDecoder2.ResolveString(1901970910) + interfaceName + StringDecoder2.ResolveString(1901970931));
            }
        }
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901970706));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901970739));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901970754));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1902108734));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901970784));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901972103));
        num += RunCommand(StringDecoder2.ResolveString(1901970715), StringDecoder2.ResolveString(1901972132));
        return num;
    }

    /// <summary>
    /// Output and error are read asynchronously and discarded so a full pipe cannot block the child
    /// while waiting.
    /// </summary>
    private static int RunCommand(string fileName, string arguments)
    {
        try
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, arguments);
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(processStartInfo))
            {
                process.OutputDataReceived += (sender, args) => { };
                process.ErrorDataReceived += (sender, args) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // A command still running after 15 seconds is killed and counted as a failure; an
                // error during the kill is ignored.
                if (!process.WaitForExit(15000))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                    }
                    return 1;
                }
                return (process.ExitCode != 0) ? 1 : 0;
            }
        }
        catch
        {
            return 1;
        }
    }
}
internal static class LicenseValidator
{
    /// <summary>
    /// Null or blank input is not valid; one special resolved value is valid with no date;
    /// otherwise the text must parse in one exact invariant-culture format.
    /// </summary>
    public static bool IsNotExpired(string enddate)
    {
        if (enddate == null)
            return false;
        string s = enddate.Trim();
        if (s.Length == 0)
            return false;
        if (s == StringDecoder2.ResolveString(1901979193))
            return true;
        DateTime parsed;
        if (!DateTime.TryParseExact(s, StringDecoder2.ResolveString(1901979208), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            return false;
        // Compared by date only, so an end date equal to today still counts as not expired.
        return parsed.Date >= NtpClock.GetCurrentLocalTime().Date;
    }

    /// <summary>
    /// An account qualifies only when Game equals 1 and its end date passes IsNotExpired.
    /// </summary>
    public static bool IsLicensed(VpnAccount acc)
    {
        if (acc == null || acc.Game != 1)
            return false;
        return IsNotExpired(acc.enddate);
    }

    public static string GetLicenseStatus(VpnAccount acc)
    {
        if (!IsLicensed(acc))
            return StringDecoder2.ResolveString(1901876943);
        return StringDecoder2.ResolveString(1901876944);
    }

    /// <summary>
    /// No locking info, or mPack equal to 2, allows the feature for any account, including a null
    /// one; otherwise a valid license is needed.
    /// </summary>
    public static bool CanUseFeature(VpnAccount acc, ServerEntry2 lockingInfo)
    {
        if (lockingInfo == null)
            return true;
        if (lockingInfo.mPack == 2)
            return true;
        return IsLicensed(acc);
    }

    /// <summary>
    /// Same checks as IsLicensed, but the end date must be at least tomorrow: on day D an end date
    /// of D fails here yet passes IsNotExpired, while D+1 passes both.
    /// </summary>
    public static bool IsValidBeyondToday(VpnAccount acc)
    {
        if (acc == null) return false;
        if (acc.Game != 1) return false;
        string s = acc.enddate == null ? string.Empty : acc.enddate.Trim();
        if (s.Length == 0) return false;
        if (s == StringDecoder2.ResolveString(1901979193)) return true;
        DateTime parsed;
        if (!DateTime.TryParseExact(s, StringDecoder2.ResolveString(1901979208), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            return false;
        return parsed.Date >= NtpClock.GetCurrentLocalTime().Date.AddDays(1.0);
    }
}

public static class ProxyConfigurator
{
    /// <summary>
    /// appExiting forces the proxy off whatever the configuration says, so the system proxy is
    /// cleared on shutdown.
    /// </summary>
    public static void ApplyProxyConfig(Configuration configuration, bool appExiting, PacLocator networkService)
    {
        bool flag = configuration.@global;
        bool flag2 = configuration.enabled;
        if (appExiting)
        {
            flag2 = false;
        }
        try
        {
            if (flag2)
            {
                // Global mode points the system proxy at the local port; the address prefix comes
                // from a resolved string.
                if (flag)
                {
                    SystemProxy.Apply(true, true, StringDecoder2.ResolveString(1901978498) + configuration.localPort.ToString(), null);
                    return;
                }
                string pacUrl;
                // An online PAC URL wins only when online PAC is enabled and the URL is non-empty;
                // otherwise the locator supplies one.
                if (configuration.useOnlinePac && !StringExtensions.IsNullOrEmpty(configuration.pacUrl))
                {
                    pacUrl = configuration.pacUrl;
                }
                else
                {
                    pacUrl = networkService.GetPacUrl();
                }
                SystemProxy.Apply(true, false, null, pacUrl);
            }
            else
            {
                SystemProxy.Apply(false, false, null, null);
            }
        }
        catch (ServiceException rc)
        {
            Logger.LogSocketException(rc);
        }
    }
}
internal static class EventReporter
{
    /// <summary>
    /// UI sink set elsewhere; while it is null every report except ReportWithCallbacks is dropped
    /// silently.
    /// </summary>
    public static Views.MessageDialog Reporter;

    public static void ReportInfo(string title, string message)
    {
        ShowStatus(StringDecoder2.ResolveString(1901855921), title, message);
    }

    public static void ReportWarning(string title, string message)
    {
        ShowStatus(StringDecoder2.ResolveString(1901952979), title, message);
    }

    public static void ReportError(string title, string message)
    {
        ShowStatus(StringDecoder2.ResolveString(1901952987), title, message);
    }

    /// <summary>
    /// Uses the dialog's ShowMessage with the error status, unlike ReportError, which goes through
    /// ShowError.
    /// </summary>
    public static void ReportErrorOnly(string title, string message)
    {
        Reporter?.ShowMessage(StringDecoder2.ResolveString(1901952987), title, message);
    }

    /// <summary>
    /// Without a dialog nobody can confirm, so the fallback runs at once and onSuccess is never
    /// called.
    /// </summary>
    public static void ReportWithCallbacks(string title, string message, string confirmText, string cancelText, Action onSuccess, Action fallback)
    {
        if (Reporter != null)
        {
            Reporter.ShowConfirm(StringDecoder2.ResolveString(1901961827), title, message, confirmText, cancelText, onSuccess, fallback);
            return;
        }
        fallback?.Invoke();
    }

    private static void ShowStatus(string status, string title, string message)
    {
        // Read once into a local so a concurrent reset of Reporter cannot null it between the
        // check and the call.
        Views.MessageDialog dialog = Reporter;
        if (dialog != null)
        {
            dialog.ShowError(status, title, message);
        }
    }
}
public static class LogBuffer
{
    public sealed class LogEntry
    {
        public DateTime Time;
        public OpenVPNUtils.LogType Level;
        public string Message;
    }

    /// <summary>
    /// Subscribers updated lock-free in the same way as NetworkHelper's handlers.
    /// </summary>
    private static Action<LogEntry> logListeners;
    private static readonly object syncRoot = new object();
    /// <summary>
    /// Holds at most 1024 entries, oldest first; Write enforces the cap.
    /// </summary>
    private static readonly Queue<LogEntry> entries = new Queue<LogEntry>(1024);

    public static void AddLogListener(Action<LogEntry> handler)
    {
        Action<LogEntry> action = logListeners;
        while (true)
        {
            Action<LogEntry> action2 = action;
            Action<LogEntry> value = (Action<LogEntry>)Delegate.Combine(action2, handler);
            action = System.Threading.Interlocked.CompareExchange(ref logListeners, value, action2);
            if (action == action2)
            {
                break;
            }
        }
    }

    public static void RemoveLogListener(Action<LogEntry> handler)
    {
        Action<LogEntry> action = logListeners;
        while (true)
        {
            Action<LogEntry> action2 = action;
            Action<LogEntry> value = (Action<LogEntry>)Delegate.Remove(action2, handler);
            action = System.Threading.Interlocked.CompareExchange(ref logListeners, value, action2);
            if (action == action2)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Null or empty messages are dropped without being stored or sent to listeners.
    /// </summary>
    public static void Write(OpenVPNUtils.LogType type, string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        LogEntry entry = new LogEntry
        {
            Time = DateTime.Now,
            Level = type,
            Message = message
        };
        lock (syncRoot)
        {
            // At capacity the oldest entry is removed first, so the 1025th write evicts the first
            // one.
            if (entries.Count >= 1024)
            {
                entries.Dequeue();
            }
            entries.Enqueue(entry);
        }
        // Listeners run outside the lock, so a slow listener does not block other writers or
        // readers of the buffer.
        Action<LogEntry> action = logListeners;
        if (action != null)
        {
            // Each listener is called separately and its exceptions are ignored, so one failing
            // listener cannot stop the rest or fail the write.
            Delegate[] invocationList = action.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<LogEntry>)invocationList[i])(entry);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy in arrival order; later writes do not change the returned array.
    /// </summary>
    public static LogEntry[] GetEntries()
    {
        lock (syncRoot)
        {
            return entries.ToArray();
        }
    }

    public static void Clear()
    {
        lock (syncRoot)
        {
            entries.Clear();
        }
    }

    public static int GetCount()
    {
        lock (syncRoot)
        {
            return entries.Count;
        }
    }
}
/// <summary>
/// Kept as an invisible, off-screen 1×1 window so it can receive status calls without showing
/// anything; property errors during setup are ignored.
/// </summary>
public sealed class HiddenMessageForm : IStatusReporter
{
    public HiddenMessageForm()
    {
        try
        {
            ShowInTaskbar = false;
            WindowState = System.Windows.Forms.FormWindowState.Minimized;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Visible = false;
            Opacity = 0;
            this.Size = new System.Drawing.Size(1, 1);
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Location = new System.Drawing.Point(-9999, -9999);
        }
        catch { }
    }

    /// <summary>
    /// Every log line is recorded in LogBuffer before being passed to ShowCaption.
    /// </summary>
    public override void WriteLog(OpenVPNUtils.LogType type, string message)
    {
        // Each step is guarded on its own, so a failure in the buffer does not skip ShowCaption.
        try { LogBuffer.Write(type, message); } catch { }
        try { ShowCaption(type, message); } catch { }
    }
}
/// <summary>
/// Event data carrying one ConnectionInfo2, fixed at construction and read through GetPayload.
/// </summary>
public sealed class PayloadEventArgs : EventArgs
{
    private ConnectionInfo2 payload;

    public PayloadEventArgs(ConnectionInfo2 tab)
    {
        this.SetPayload(tab);
    }

    public ConnectionInfo2 GetPayload()
    {
        return this.payload;
    }

    private void SetPayload(ConnectionInfo2 tab)
    {
        payload = tab;
    }
}

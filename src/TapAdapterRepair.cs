/*
 * Finds network-class devices whose device registry property text matches either of two strings,
 * and repairs adapters in two ways. Setupapi calls send each matching device a property-change
 * request through its class installer, and external commands run by RunProcess are parsed for
 * adapter IDs and error phrases. RepairAdapters restarts devices, lists IDs and queries each one;
 * IDs with a status other than Ok or Disabled go to RecoverAdapters on a background task, which
 * tries a reset and then an enable command. ScheduleRepair runs a repair after a delay and stores
 * its task so WaitForRepair can wait on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OpenVPNUtils;

internal static class TapAdapterRepair {
    private static readonly Guid NetClassGuid = new Guid(StringDecoder2.ResolveString(1902084636));

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid p0, IntPtr p1, IntPtr p2, uint p3);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr p0, uint p1, ref DeviceInfoData p2);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr p0, ref DeviceInfoData p1, uint p2, out uint p3, byte[] p4, uint p5, out uint p6);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiSetClassInstallParams", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(IntPtr p0, ref DeviceInfoData p1, ref ClassInstallParams p2, uint p3);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiCallClassInstaller", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint p0, IntPtr p1, ref DeviceInfoData p2);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr p0);

    /// <summary>
    /// SetupDiGetClassDevs returns this value when it cannot build the device list.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new IntPtr(-1);

    /// <summary>
    /// Counts the matching devices whose class installer call succeeds. An exception returns the
    /// count so far, and the list is always destroyed.
    /// </summary>
    public static int RestartDevices() {
        Guid classGuid = NetClassGuid;
        IntPtr list = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, 0);
        if (list == InvalidHandle) return 0;
        int count = 0;
        try {
            // The size field must be set before enumerating; the same struct is reused for every
            // index.
            DeviceInfoData info = new DeviceInfoData { CbSize = (uint)Marshal.SizeOf(typeof(DeviceInfoData)) };
            // Enumeration ends when no device exists at index i.
            for (uint i = 0; SetupDiEnumDeviceInfo(list, i, ref info); i++) {
                if (!IsTapAdapter(list, ref info)) continue;
                ClassInstallParams cp = new ClassInstallParams();
                cp.Header.CbSize = (uint)Marshal.SizeOf(typeof(ClassInstallHeader));
                cp.Header.InstallFunction = 0x12;
                cp.StateChange = 3;
                cp.Flags = 1;
                // A device whose parameters cannot be set is skipped and not counted.
                if (!SetupDiSetClassInstallParams(list, ref info, ref cp, (uint)Marshal.SizeOf(typeof(ClassInstallParams)))) continue;
                if (SetupDiCallClassInstaller(0x12, list, ref info)) count++;
            }
            return count;
        } catch (Exception) {
            return count;
        } finally { SetupDiDestroyDeviceInfoList(list); }
    }

    /// <summary>
    /// Reads the property twice, first with no buffer to learn the byte size and then into a buffer
    /// of that size. It then looks for either of two substrings, ignoring case, in the UTF-16 text.
    /// </summary>
    private static bool IsTapAdapter(IntPtr list, ref DeviceInfoData info) {
        SetupDiGetDeviceRegistryProperty(list, ref info, 0x00000001, out _, null, 0, out uint required);
        // Zero means the size query gave nothing, so the device is not matched.
        if (required == 0) return false;
        byte[] buf = new byte[required];
        if (!SetupDiGetDeviceRegistryProperty(list, ref info, 0x00000001, out _, buf, required, out _))
            return false;
        string s = Encoding.Unicode.GetString(buf);
        return s.IndexOf(StringDecoder2.ResolveString(1901975068), StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf(StringDecoder2.ResolveString(1901970223), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the restarted devices plus the IDs whose query reports Ok or Disabled. Other IDs are
    /// recovered on a background task that is not awaited, so that task's outcome never affects the
    /// return value. Errors are swallowed, and a summary is logged only when something was counted.
    /// </summary>
    public static int RepairAdapters() {
        var sw = Stopwatch.StartNew();
        int disabled = 0;
        var tapMissing = new List<string>();
        try {
            disabled += RestartDevices();
            var ids = ListAdapters();
            // Returning here still runs the finally block, which logs if any devices were
            // restarted.
            if (ids.Count == 0) return disabled;
            foreach (var id in ids) {
                var r = QueryAdapter(id, false);
                if (r == AdapterStatus.Ok || r == AdapterStatus.Disabled) { disabled++; continue; }
                tapMissing.Add(id);
            }
            if (tapMissing.Count > 0) {
                // A copy of the list is handed to the background task.
                var missingSnap = tapMissing.ToList();
                Task.Run(() => RecoverAdapters(missingSnap));
            }
        } catch (Exception) { } finally {
            sw.Stop();
            if (disabled > 0 || tapMissing.Count > 0)
                LogBuffer.Write(LogType.Info, string.Format(StringDecoder2.ResolveString(1902084681), disabled, tapMissing.Count, sw.ElapsedMilliseconds, tapMissing.Count > 0 ? StringDecoder2.ResolveString(1902084732) : string.Empty));
        }
        return disabled;
    }

    /// <summary>
    /// ListAdapters swallows its own errors, so a failed listing reads as no broken adapters.
    /// </summary>
    public static bool HasBrokenAdapters() {
        try { return ListAdapters().Count > 0; } catch { return false; }
    }

    /// <summary>
    /// Collects group 1 of each regex match in the command output; a timeout, empty output or error
    /// yields an empty list.
    /// </summary>
    public static List<string> ListAdapters() {
        var list = new List<string>();
        try {
            string output = RunListCommand();
            if (string.IsNullOrEmpty(output)) return list;
            foreach (Match m in AdapterIdRegex.Matches(output))
                list.Add(m.Groups[1].Value);
        } catch (Exception) { }
        return list;
    }

    public static string GetDiagnosticReport() {
        var sb = new StringBuilder(StringDecoder2.ResolveString(1902085013));
        sb.AppendLine();
        try {
            var ids = ListAdapters();
            sb.AppendLine(StringDecoder2.ResolveString(1902085112) + ids.Count.ToString());
            foreach (var id in ids)
                sb.AppendLine(StringDecoder2.ResolveString(1902084923) + id);
            if (ids.Count == 0) sb.AppendLine(StringDecoder2.ResolveString(1902084916));
        } catch (Exception ex) {
            sb.AppendLine(StringDecoder2.ResolveString(1902084957) + ex.Message);
        }
        sb.AppendLine(StringDecoder2.ResolveString(1902084964));
        return sb.ToString();
    }

    /// <summary>
    /// For each ID it tries a reset, waits 150 ms and rechecks; if that does not reach Ok, it waits
    /// 300 ms and tries the enable command. Per-ID errors are skipped, and the log is a warning
    /// only when none recovered.
    /// </summary>
    private static void RecoverAdapters(List<string> ids) {
        int recovered = 0;
        var sw = Stopwatch.StartNew();
        foreach (var id in ids) {
            try {
                if (ResetAdapter(id)) {
                    Thread.Sleep(150);
                    if (QueryAdapter(id, false) == AdapterStatus.Ok) {
                        recovered++;
                        continue;
                    }
                }
                Thread.Sleep(300);
                if (EnableAdapter(id) == AdapterStatus.Ok) {
                    recovered++;
                }
            } catch { }
        }
        sw.Stop();
        if (recovered > 0)
            LogBuffer.Write(LogType.Info, string.Format(StringDecoder2.ResolveString(1902084299), recovered, ids.Count, sw.ElapsedMilliseconds));
        else if (ids.Count > 0)
            LogBuffer.Write(LogType.Warning, string.Format(StringDecoder2.ResolveString(1902084343), ids.Count, sw.ElapsedMilliseconds));
    }

    /// <summary>
    /// Exit code 0 gives Ok and a 500 ms timeout gives Unknown; otherwise the combined output is
    /// classified. includeConfig adds an argument, though every call here passes false.
    /// </summary>
    private static AdapterStatus QueryAdapter(string id, bool includeConfig) {
        try {
            string args = StringDecoder2.ResolveString(1902084212) + id + StringDecoder2.ResolveString(1901982134);
            if (includeConfig) args += StringDecoder2.ResolveString(1902084509);
            var result = RunProcess(StringDecoder2.ResolveString(1902084527), args, 500);
            if (result.TimedOut) return AdapterStatus.Unknown;
            if (result.ExitCode == 0) return AdapterStatus.Ok;
            return ClassifyError((result.StandardOutput ?? string.Empty) + StringDecoder2.ResolveString(1901969626) + (result.StandardError ?? string.Empty));
        } catch { return AdapterStatus.Unknown; }
    }

    private static bool ResetAdapter(string id) {
        try {
            var r = RunProcess(StringDecoder2.ResolveString(1902084527), StringDecoder2.ResolveString(1902084541) + id + StringDecoder2.ResolveString(1901982134), 800);
            // Success needs exit code 0 within 800 ms.
            return !r.TimedOut && r.ExitCode == 0;
        } catch { return false; }
    }

    private static AdapterStatus EnableAdapter(string id) {
        try {
            // Builds the ID argument by a string replacement and wrapping, then runs a different
            // program with a 3000 ms limit and classifies only its standard error.
            string psId = StringDecoder2.ResolveString(1902084549) + id.Replace(StringDecoder2.ResolveString(1901945541), StringDecoder2.ResolveString(1901981764)) + StringDecoder2.ResolveString(1902084377);
            var result = RunProcess(StringDecoder2.ResolveString(1901856803), StringDecoder2.ResolveString(1902084410) + psId + StringDecoder2.ResolveString(1901982134), 3000);
            if (result.TimedOut) return AdapterStatus.Unknown;
            if (result.ExitCode == 0) return AdapterStatus.Ok;
            return ClassifyError(result.StandardError);
        } catch { return AdapterStatus.Unknown; }
    }

    private static string RunListCommand() {
        var result = RunProcess(StringDecoder2.ResolveString(1902084527), StringDecoder2.ResolveString(1902084462), 3000);
        // A timeout gives null, which ListAdapters treats as no adapters.
        return result.TimedOut ? null : result.StandardOutput;
    }

    /// <summary>
    /// Checks lowercased text against three phrase groups in order, Missing, then
    /// MultipleInstances, then Disabled, so the first matching group wins. Null, empty or unmatched
    /// text gives Unknown.
    /// </summary>
    private static AdapterStatus ClassifyError(string errorOutput) {
        if (string.IsNullOrEmpty(errorOutput)) return AdapterStatus.Unknown;
        string lower = errorOutput.ToLowerInvariant();
        if (lower.Contains(StringDecoder2.ResolveString(1902085775)) || lower.Contains(StringDecoder2.ResolveString(1902085786)))
            return AdapterStatus.Missing;
        if (lower.Contains(StringDecoder2.ResolveString(1902085801)) || lower.Contains(StringDecoder2.ResolveString(1902085810)) || lower.Contains(StringDecoder2.ResolveString(1902085830)) || lower.Contains(StringDecoder2.ResolveString(1902085869)))
            return AdapterStatus.MultipleInstances;
        if (lower.Contains(StringDecoder2.ResolveString(1902085873)) || lower.Contains(StringDecoder2.ResolveString(1902085633)) || lower.Contains(StringDecoder2.ResolveString(1902085672)))
            return AdapterStatus.Disabled;
        return AdapterStatus.Unknown;
    }

    /// <summary>
    /// Reads both streams asynchronously so neither pipe fills and stalls the child. The result
    /// starts with exit code -1, which is returned as is if the start fails or anything throws. On
    /// timeout the process is killed and only TimedOut is set, with no output.
    /// </summary>
    private static ProcessResult RunProcess(string fileName, string arguments, int timeoutMs) {
        var errBuffer = new StringBuilder();
        var outBuffer = new StringBuilder();
        var outDone = new ManualResetEventSlim(false);
        var errDone = new ManualResetEventSlim(false);
        var result = new ProcessResult { ExitCode = -1 };
        try {
            var psi = new ProcessStartInfo {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var proc = new Process { StartInfo = psi }) {
                // A null line marks the end of that stream.
                proc.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else outBuffer.AppendLine(e.Data); };
                proc.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else errBuffer.AppendLine(e.Data); };
                if (!proc.Start()) {
                    return result;
                }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                if (!proc.WaitForExit(timeoutMs)) {
                    try { proc.Kill(); } catch { }
                    result.TimedOut = true;
                    return result;
                }
                // Waiting up to 200 ms for each end-of-stream marker lets the last buffered lines
                // arrive before the text is read.
                outDone.Wait(200);
                errDone.Wait(200);
                result.ExitCode = proc.ExitCode;
                result.StandardOutput = outBuffer.ToString();
                result.StandardError = errBuffer.ToString();
            }
        } catch (Exception) { } finally { outDone.Dispose(); errDone.Dispose(); }
        return result;
    }

    private static readonly Regex AdapterIdRegex = new Regex(
        StringDecoder2.ResolveString(1902084830),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private enum AdapterStatus {
        Ok = 0,
        Missing = 1,
        MultipleInstances = 2,
        Disabled = 3,
        Unknown = 4
    }

    private struct ProcessResult {
        public int ExitCode;
        public string StandardOutput;
        public string StandardError;
        public bool TimedOut;
    }

    /// <summary>
    /// These structs are marshaled to setupapi, so field order and types must match its layouts.
    /// </summary>
    private struct ClassInstallHeader {
        public uint CbSize;
        public uint InstallFunction;
    }

    private struct DeviceInfoData {
        public uint CbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    private struct ClassInstallParams {
        public ClassInstallHeader Header;
        public uint StateChange;
        public uint Flags;
        public uint Reserved;
    }

    /// <summary>
    /// Starts completed, so WaitForRepair returns 0 before any repair is scheduled.
    /// </summary>
    private static Task repairTask = Task.CompletedTask;
    private static readonly object repairLock = new object();

    /// <summary>
    /// Each call starts a new delayed repair and replaces the stored task; earlier tasks keep
    /// running but are no longer waited on. The delay sleeps a pool thread.
    /// </summary>
    public static Task ScheduleRepair(int delayBeforeMs) {
        Task t = Task.Run(delegate {
            try {
                if (delayBeforeMs > 0) Thread.Sleep(delayBeforeMs);
                RepairAdapters();
            } catch (Exception) { }
        });
        lock (repairLock) { repairTask = t; }
        return t;
    }

    /// <summary>
    /// Returns 0 when the last scheduled repair is already done. Otherwise it waits up to timeoutMs
    /// and returns the elapsed milliseconds, logging only waits over 50 ms: as info if the task
    /// finished, and as a warning if not.
    /// </summary>
    public static long WaitForRepair(int timeoutMs) {
        Task snapshot;
        lock (repairLock) { snapshot = repairTask; }
        if (snapshot == null || snapshot.IsCompleted) return 0;
        var sw = Stopwatch.StartNew();
        bool completed;
        try { completed = snapshot.Wait(timeoutMs); }
        catch (Exception) { completed = snapshot.IsCompleted; }
        sw.Stop();
        if (sw.ElapsedMilliseconds > 50)
            LogBuffer.Write(completed ? LogType.Info : LogType.Warning, string.Format(StringDecoder2.ResolveString(1902084228), completed ? StringDecoder2.ResolveString(1902084280) : StringDecoder2.ResolveString(1901964841), sw.ElapsedMilliseconds));
        return sw.ElapsedMilliseconds;
    }
}

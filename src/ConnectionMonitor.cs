using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenVPNUtils;

/// <summary>
/// Quản lý tạm hoãn thực thi: hành động bị hoãn cho đến khi hết thời gian chờ hoặc giấy phép được kích hoạt lại.
/// </summary>
internal static partial class ConnectionMonitor
{
    // Log chi tiết tại LogType.Info (3). Başlangıç/bitiş tại LogType.Success (1).
    // Event handler cho việc cập nhật cửa sổ
    private static Action<MonitorEvent> stateHandlers;
    /// <summary>
    /// A new source is created on every BeginDeferral. Cancelling it stops the monitor loop for
    /// that deferral.
    /// </summary>
    private static CancellationTokenSource cancellation;
    // Giá trị và trạng thái trì hoãn
    private static bool deferralActive = false;
    /// <summary>
    /// These values are uptime milliseconds from NtpClock, not DateTime ticks. Zero means no
    /// deferral.
    /// </summary>
    private static long startTicks = 0L;
    private static long deadlineTicks = 0L;
    private static bool warningRaised = false;
    private static bool expiryRaised = false;
    // Danh sách hành động đang chờ thực thi
    private static readonly List<PendingAction> pendingActions = new List<PendingAction>();
    // Khoá đồng bộ
    private static readonly object syncRoot = new object();
    private static readonly Random random = new Random();

    // Đăng ký nhận sự kiện cập nhật cửa sổ
    public static void AddStateHandler(Action<MonitorEvent> handler)
    {
        // This is a lock-free add. If another thread swaps stateHandlers between the read and the
        // CompareExchange, the loop retries so no registration is lost.
        Action<MonitorEvent> previous = stateHandlers;
        Action<MonitorEvent> current;
        do
        {
            current = previous;
            Action<MonitorEvent> combined = (Action<MonitorEvent>)System.Delegate.Combine(current, handler);
            previous = System.Threading.Interlocked.CompareExchange(ref stateHandlers, combined, current);
        }
        while ((object)previous != current);
    }

    // Hủy đăng ký nhận sự kiện cập nhật cửa sổ
    public static void RemoveStateHandler(Action<MonitorEvent> handler)
    {
        // This uses the same retry loop as the add. Removing a handler that was never added leaves
        // the list unchanged.
        Action<MonitorEvent> previous = stateHandlers;
        Action<MonitorEvent> current;
        do
        {
            current = previous;
            Action<MonitorEvent> combined = (Action<MonitorEvent>)System.Delegate.Remove(current, handler);
            previous = System.Threading.Interlocked.CompareExchange(ref stateHandlers, combined, current);
        }
        while ((object)previous != current);
    }

    // Kiểm tra đang trì hoãn cập nhật không
    public static bool IsActive()
    {
        lock (syncRoot)
        {
            return deferralActive;
        }
    }

    // Lấy số hành động đang chờ thực thi
    public static int GetPendingCount()
    {
        lock (syncRoot)
        {
            return pendingActions.Count;
        }
    }

    // Thực hiện hành động nếu nó không bị trì hoãn
    // Nếu bị trì hoãn -> lưu lại chạy sau (khi hết thời gian trì hoãn)
    public static void Enqueue(Action action, string label)
    {
        // A null action is dropped. It is not queued and not run.
        if (action == null)
        {
            return;
        }
        // The licence check runs first, so the call that starts a deferral already has its own
        // action queued.
        EnsureStarted();
        bool value;
        int count;
        lock (syncRoot)
        {
            value = deferralActive;
            if (value) // Đang trì hoãn -> lưu lại chạy sau
            {
                pendingActions.Add(new PendingAction // Thêm vào danh sách chờ
                {
                    Callback = action,
                    Label = (label ?? "unknown"),
                    QueuedTicks = NtpClock.GetUptimeMilliseconds()
                });
            }
            count = pendingActions.Count;
        }
        // Logging and running happen outside the lock, so the action may call Enqueue again
        // without deadlocking. Exceptions from the action are swallowed.
        if (value)
        {
            LogBuffer.Write(LogType.Success, string.Format("[UpdateWindow] Trì hoãn thực thi cho {0}. PendingUsers={1}.", (label ?? "unknown"), (object)count));
            return;
        }
        // Không trì hoãn -> chạy ngay
        try
        {
            action();
        }
        catch (Exception) { }
    }

    // Bắt đầu trì hoãn cập nhật mở cửa sổ cập nhật.
    public static void StartIfIdle(string reason)
    {
        lock (syncRoot)
        {
            if (deferralActive)
            {
                return;
            }
            // BeginDeferral expects the caller to hold syncRoot.
            BeginDeferral(reason);
        }
    }

    // Đặt lại toàn bộ trạng thái trì hoãn
    public static void Reset()
    {
        bool wasActive;
        lock (syncRoot)
        {
            wasActive = deferralActive;
            try
            {
                // This stops the monitor loop before the state is cleared. Ended is raised only if
                // a deferral was active, and outside the lock.
                cancellation?.Cancel();
            }
            catch { }
            deferralActive = false;
            startTicks = 0L;
            deadlineTicks = 0L;
            warningRaised = false;
            expiryRaised = false;
            pendingActions.Clear();
        }
        LogBuffer.Write(LogType.Success, "[UpdateWindow] ResetForTesting được thực thi.");
        if (wasActive)
        {
            Raise(MonitorEvent.Ended);
        }
    }

    // Bắt đầu trì hoãn cập nhật nếu chưa bị trì hoãn.
    private static void EnsureStarted()
    {
        lock (syncRoot)
        {
            if (deferralActive) // Đã bị trì hoãn -> thoát
            {
                return;
            }
            LicenseValidator2.LicenseStatus status = LicenseValidator2.GetStatus();
            // A deferral starts when the licence is expired, unlicensed or has at most 1 minute
            // left.
            if (status.IsExpired || status.IsUnlicensed || status.RemainingMinutes <= 1.0)
            {
                BeginDeferral(status.IsExpired ? "always updateWaitTime=0" : string.Format("override updateWaitTime {0}", status.RemainingMinutes));
            }
        }
    }

    // Bắt đầu trì hoãn cập nhật
    private static void BeginDeferral(string reason)
    {
        deferralActive = true;
        startTicks = NtpClock.GetUptimeMilliseconds();
        warningRaised = false;
        expiryRaised = false;
        LicenseValidator2.LicenseStatus status = LicenseValidator2.GetStatus();
        if (!status.IsExpired && status.RemainingMinutes > 0d)
        {
            // For example, 0.5 minutes remaining gives a deadline of now + 30000 ms. With 2
            // overdue minutes the deadline is now − 120000 ms, already past, so the loop times out
            // on its first tick.
            deadlineTicks = NtpClock.GetUptimeMilliseconds() + (long)(status.RemainingMinutes * 60000.0);
        }
        else
        {
            deadlineTicks = NtpClock.GetUptimeMilliseconds() - (long)(status.OverdueMinutes * 60000.0);
        }
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        LogBuffer.Write(LogType.Success, string.Format("[UpdateWindow] Bắt đầu trì hoãn cập nhật do {0} (maxUser={1}).", (object)reason, (object)1));
        // The first re-check runs on a pool thread so the caller holding syncRoot is not blocked.
        // If it succeeds, queued actions are discarded and the loop never starts. An exception
        // falls through to the loop.
        Task.Run(() =>
        {
            try
            {
                LicenseValidator2.Invalidate();
                if (LicenseValidator2.Activate())
                {
                    LogBuffer.Write(LogType.Success, "Notification connection trì hoãn, bắt đầu cập nhật cửa sổ.");
                    EndDeferral();
                    Raise(MonitorEvent.Ended);
                    return;
                }
                LogBuffer.Write(LogType.Info, "Kết thúc kết nối cửa sổ trì hoãn tại timeout.");
            }
            catch (Exception) { }
            Task.Run(() => RunMonitorLoopAsync(token));
        });
    }

    // Kiểm tra định kỳ cho đến khi hết hạn hoặc giấy phép được kích hoạt lại
    private static async Task RunMonitorLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The delay is 800–1199 ms, because Random.Next excludes the upper bound.
            int delay = 1000 + random.Next(-200, 200);
            try
            {
                await Task.Delay(delay, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            // Reset or EndDeferral may cancel during the delay, so the token is checked again
            // before touching state.
            if (token.IsCancellationRequested)
            {
                return;
            }
            long now = NtpClock.GetUptimeMilliseconds();
            double minutes = (now - startTicks) / 60000.0;
            // Both flags share the same 1-minute threshold, so Warning and Expiring fire on the
            // same tick, each once per deferral.
            if (!warningRaised && minutes >= 1.0)
            {
                warningRaised = true;
                LogBuffer.Write(LogType.Info, string.Format("[UpdateWindow] Cảnh báo cửa sổ trì hoãn sắp hết hạn ({0:F2} phút).", (object)minutes));
                Raise(MonitorEvent.Warning);
            }
            if (!expiryRaised && minutes >= 1.0)
            {
                expiryRaised = true;
                LogBuffer.Write(LogType.Info, string.Format("[UpdateWindow] Cảnh báo cửa sổ trì hoãn đã đến hết thời gian ({0:F2} phút).", (object)minutes));
                Raise(MonitorEvent.Expiring);
            }
            // There are 60 s of grace past the deadline. For example, 0.5 minutes remaining
            // flushes about 90 s after the start.
            long deadline = deadlineTicks + 60000;
            if (now > deadline)
            {
                // Timeout runs the queued actions, whereas re-activation discards them.
                // FlushPending does not cancel the token; the return below ends the loop.
                FlushPending(string.Format("timeout {0} phút", 1));
                Raise(MonitorEvent.TimedOut);
                return;
            }
            try
            {
                LicenseValidator2.Invalidate();
            }
            catch (Exception) { }
            bool activated = false;
            try
            {
                activated = LicenseValidator2.Activate();
            }
            catch (Exception) { }
            // On activation the queued actions are cleared without running.
            if (activated)
            {
                EndDeferral();
                Raise(MonitorEvent.Ended);
                return;
            }
            LogBuffer.Write(LogType.Info, string.Format("[UpdateWindow] Trì hoãn kết thúc cập nhật trong giây lát.", ((deadline - now) / 60000.0)));
        }
    }

    // Kết thúc trì hoãn và bỏ các hành động đang chờ.
    private static void EndDeferral()
    {
        int count;
        long ms;
        lock (syncRoot)
        {
            warningRaised = false;
            expiryRaised = false;
            count = pendingActions.Count;
            ms = NtpClock.GetUptimeMilliseconds() - startTicks;
            pendingActions.Clear();
            deferralActive = false;
            startTicks = 0L;
            deadlineTicks = 0L;
            try
            {
                cancellation?.Cancel();
            }
            catch { }
        }
        LogBuffer.Write(LogType.Success, string.Format("[UpdateWindow] Kết thúc trì hoãn dạt timeout sau {0:F1}s. PendingUsers={1}.", (object)(ms / 1000.0), (object)count));
    }

    // Hết thời gian trì hoãn -> Kết thúc trì hoãn và thực thi các hành động đang chờ
    private static void FlushPending(string reason)
    {
        List<PendingAction> list;
        long elapsed;
        lock (syncRoot)
        {
            warningRaised = false;
            expiryRaised = false;
            // The list is copied under the lock and run outside it, so callbacks can Enqueue
            // freely. Each failure is swallowed so the rest still run.
            list = new List<PendingAction>(pendingActions);
            pendingActions.Clear();
            elapsed = NtpClock.GetUptimeMilliseconds() - startTicks;
            deferralActive = false;
            startTicks = 0L;
            deadlineTicks = 0L;
        }
        LogBuffer.Write(LogType.Info, string.Format("[UpdateWindow] Kết thúc trì hoãn sau {0:F1}s ({1}). Thực thi {2} hành động trì hoãn.", (object)(elapsed / 1000.0), (object)reason, (object)list.Count));
        foreach (PendingAction pending in list)
        {
            try
            {
                LogBuffer.Write(LogType.Info, string.Format("[UpdateWindow] Trì hoãn thực thi {0}.", (object)pending.Label));
                pending.Callback();
            }
            catch (Exception) { }
        }
    }

    private static void Raise(MonitorEvent evt)
    {
        try
        {
            // A throwing handler stops the later handlers in the invocation list. The exception is
            // swallowed.
            stateHandlers?.Invoke(evt);
        }
        catch (Exception) { }
    }

    private sealed class PendingAction
    {
        // Hành động bị trì hoãn
        public Action Callback;
        // Nhãn mô tả hành động
        public string Label;
        // Thời điểm đưa vào hàng đợi
        public long QueuedTicks;
    }
}

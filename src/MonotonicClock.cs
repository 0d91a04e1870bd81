/*
 * Keeps a UTC time that never falls behind a stored timestamp. On first use, the base is the later
 * of the system clock and the stored tick value. From then on it only advances by a Stopwatch's
 * elapsed time, so later system clock changes do not move it. PublishTime writes the current value
 * back, so the next start begins no earlier.
 */
using System;
using JalraVia.Model;

/// <summary>
/// 稳定递增的 UTC 时间工具类
/// </summary>
internal static class MonotonicClock
{
    private static readonly object InitLock = new object();
    private static System.Diagnostics.Stopwatch stopwatch;
    private static DateTime baseTimeUtc;

    /// <summary>
    /// 初始化时间基准：
    /// 1. 取当前 UTC 时间与上次保存的时间中较大者作为基准
    /// 2. 启动 Stopwatch
    /// </summary>
    private static void EnsureInitialized()
    {
        if (stopwatch != null)
            return;

        lock (InitLock)
        {
            // This second check, made under the lock, stops two racing first callers from each
            // setting a base and starting their own stopwatch.
            if (stopwatch != null)
                return;

            DateTime now = DateTime.UtcNow;
            DateTime existing = TicksToUtc(CredentialStore.hqc(StringDecoder2.ResolveString(1902116700), 0L));
            // If the system clock reads earlier than the stored value, the stored value wins, so
            // Now is never earlier than what was last published.
            baseTimeUtc = now > existing ? now : existing;

            stopwatch = System.Diagnostics.Stopwatch.StartNew();
        }
    }

    /// <summary>
    /// 获取一个稳定的 UTC 时间：
    /// time = baseTimeUtc + stopwatch.Elapsed
    /// </summary>
    public static DateTime Now()
    {
        EnsureInitialized();

        lock (InitLock)
        {
            return baseTimeUtc.AddMilliseconds(stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// 立即把当前计算出来的 UTC 时间写回存储。
    /// </summary>
    public static void PublishTime()
    {
        try
        {
            CredentialStore.hqf(StringDecoder2.ResolveString(1902116700), Now().Ticks);
        }
        catch
        {
            // 静默失败
        }
    }

    /// <summary>
    /// 把保存的时间戳解析为 DateTime(UTC)
    /// </summary>
    private static DateTime TicksToUtc(long ticks)
    {
        // Zero, negative or out-of-range tick values map to MinValue, which loses the comparison
        // with UtcNow, so the system clock alone sets the base.
        if (ticks <= 0)
            return DateTime.MinValue;

        try
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}

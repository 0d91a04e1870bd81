/*
 * Tracks repeated attempts and the cooldown they earn, keeping an attempt count and an end-time
 * tick value in CredentialStore. ConsumeQuota raises the count and may set a cooldown,
 * TryGetRemainingTime reports what is left of it, and ResetCooldown zeroes both stored values;
 * each method calls MonotonicClock.PublishTime after touching the store.
 */
using System;
using JalraVia.Model;

internal static class QuotaWindow
{
    public static bool TryGetRemainingTime(out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        long untilTicks = CredentialStore.hqc(StringDecoder2.ResolveString(1902116619), 0L);
        MonotonicClock.PublishTime();
        // A stored value of zero or less means no cooldown is set, since ConsumeQuota and
        // ResetCooldown write 0 when none applies.
        if (untilTicks <= 0L)
        {
            return false;
        }
        DateTime until = FromTicksUtc(untilTicks);
        DateTime now = MonotonicClock.Now();
        if (now >= until)
        {
            return false;
        }
        remaining = until - now;
        return true;
    }

    public static void ResetCooldown()
    {
        CredentialStore.hqg(StringDecoder2.ResolveString(1902116624), 0, StringDecoder2.ResolveString(1902116619), 0L);
        MonotonicClock.PublishTime();
    }

    public static TimeSpan ConsumeQuota()
    {
        int attempts = CredentialStore.hqd(StringDecoder2.ResolveString(1902116624), 0) + 1;
        // Attempts 1 to 4 give no cooldown, 5 to 9 five minutes, 10 to 19 ten, and 20 or more
        // sixty; four stored attempts become 5 here and set the end time five minutes past
        // MonotonicClock.Now().
        int minutes = GetCooldownMinutes(attempts);
        long untilTicks = 0L;
        TimeSpan cooldown = TimeSpan.Zero;
        if (minutes > 0)
        {
            cooldown = TimeSpan.FromMinutes(minutes);
            DateTime until = MonotonicClock.Now();
            until = until.Add(cooldown);
            untilTicks = until.Ticks;
        }
        CredentialStore.hqg(StringDecoder2.ResolveString(1902116624), attempts, StringDecoder2.ResolveString(1902116619), untilTicks);
        MonotonicClock.PublishTime();
        return cooldown;
    }

    private static int GetCooldownMinutes(int attempts)
    {
        if (attempts >= 20)
        {
            return 60;
        }
        if (attempts >= 10)
        {
            return 10;
        }
        if (attempts >= 5)
        {
            return 5;
        }
        return 0;
    }

    private static DateTime FromTicksUtc(long ticks)
    {
        try
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch
        {
            return DateTime.UtcNow;
        }
    }
}

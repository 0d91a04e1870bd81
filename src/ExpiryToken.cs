/*
 * Grants a six-hour window: Refresh stores a UTC expiry six hours past the monotonic clock along
 * with a salt, and IsValid passes only while that salt matches and the clock is still before the
 * stored expiry.
 */
using System;
using JalraVia.Model;

internal static class ExpiryToken
{
    private static readonly TimeSpan TrialDuration = TimeSpan.FromHours(6);
    /// <summary>
    /// This is regenerated each time the type initializes, so only a value written by Refresh in
    /// the same process can match.
    /// </summary>
    private static readonly string MachineSalt = Guid.NewGuid().ToString(StringDecoder2.ResolveString(1901960687));

    public static bool IsValid()
    {
        if (CredentialStore.GetUnprotectedString(StringDecoder2.ResolveString(1902115991), string.Empty) != MachineSalt) return false;
        long ticks = CredentialStore.GetUnprotectedLong(StringDecoder2.ResolveString(1902116029), 0L);
        if (ticks <= 0) return false;
        DateTime until;
        try
        {
            // Ticks outside DateTime's range throw here and count as invalid.
            until = new DateTime(ticks, DateTimeKind.Utc);
        }
        catch
        {
            return false;
        }
        return MonotonicClock.Now() < until;
    }

    public static void Refresh()
    {
        long expiry = MonotonicClock.Now().Add(TrialDuration).Ticks;
        CredentialStore.SetProtected(StringDecoder2.ResolveString(1902116029), expiry, StringDecoder2.ResolveString(1902115991), MachineSalt);
        MonotonicClock.PublishTime();
    }
}

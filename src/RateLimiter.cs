/*
 * Allows at most two acquisitions within any 60-second span. The two newest acquisition times are
 * kept as ticks through CredentialStore under two names, so the limit holds across calls.
 * MonotonicClock.PublishTime runs on both outcomes.
 */
using System;
using JalraVia.Model;
using System.Collections.Generic;

internal static class RateLimiter
{
    private static readonly TimeSpan MinInterval=TimeSpan.FromSeconds(60);
    public static bool TryAcquireRateSlot(out TimeSpan e)
    {
        e=TimeSpan.Zero;
        DateTime ts=MonotonicClock.Now();
        DateTime tsUnsafe=ts-MinInterval;
        var valid=new List<DateTime>(2);
        DateTime a=FromTicks(CredentialStore.hqc(StringDecoder2.ResolveString(1902116646),0L));
        DateTime b=FromTicks(CredentialStore.hqc(StringDecoder2.ResolveString(1902116681),0L));
        if(a>tsUnsafe)
        {
            valid.Add(a);
        }
        if(b>tsUnsafe)
        {
            valid.Add(b);
        }
        // Example: with now at 100 s and stored times of 50 s and 70 s, both fall inside the
        // window, so the call fails with e = 50 + 60 - 100 = 10 s.
        if(valid.Count>=2)
        {
            valid.Sort();
            e=valid[0]+MinInterval-ts;
            if(e<TimeSpan.Zero)
            {
                e=TimeSpan.Zero;
            }
            MonotonicClock.PublishTime();
            return false;
        }
        // Otherwise now is stored under the first name, and the next newest valid time, or 0,
        // under the second.
        valid.Add(ts);
        valid.Sort();
        DateTime last=valid[valid.Count-1];
        DateTime prev=valid.Count>=2?valid[valid.Count-2]:DateTime.MinValue;
        CredentialStore.hqg(StringDecoder2.ResolveString(1902116646),last.Ticks,StringDecoder2.ResolveString(1902116681),prev==DateTime.MinValue?0L:prev.Ticks);
        MonotonicClock.PublishTime();
        return true;
    }
    private static DateTime FromTicks(long v)
    {
        // Non-positive or out-of-range ticks become MinValue, which never passes the window check.
        if(v<=0)
        {
            return DateTime.MinValue;
        }
        try
        {
            return new DateTime(v,DateTimeKind.Utc);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}

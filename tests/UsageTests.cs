using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

public class UsageTests
{
    private static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    private static void SetField(object owner, string name, object value)
    {
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
    }

    [Fact]
    public void UsageCountsOnlyCounterGrowthAfterABaselineAndAResetStartsANewOne()
    {
        UsageReporter2 reporter = new UsageReporter2(b => { }, () => { }, c => { });
        reporter.RecordTraffic(500, 500);
        reporter.Start();
        try
        {
            reporter.RecordTraffic(1000, 500);
            reporter.RecordTraffic(3000, 800);
            reporter.RecordTraffic(100, 50);
            reporter.RecordTraffic(600, 150);
            Assert.Equal(2500L, Field<long>(reporter, "_totalIn"));
            Assert.Equal(400L, Field<long>(reporter, "_totalOut"));
        }
        finally
        {
            reporter.Stop();
        }
        reporter.RecordTraffic(9000, 9000);
        Assert.Equal(2500L, Field<long>(reporter, "_totalIn"));
    }

    [Fact]
    public void FailuresBackOffAndEndTheSessionOnceTenMinutesAfterTheFirst()
    {
        bool? disconnected = null;
        UsageReporter2 reporter = new UsageReporter2(b => disconnected = b, () => { }, c => { });
        MethodInfo registerFailure = typeof(UsageReporter2).GetMethod("RegisterFailure", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo nextInterval = typeof(UsageReporter2).GetMethod("NextReportInterval", BindingFlags.Instance | BindingFlags.NonPublic);
        SetField(reporter, "_stopped", false);
        registerFailure.Invoke(reporter, null);
        registerFailure.Invoke(reporter, null);
        Assert.Null(disconnected);
        Assert.InRange((int)nextInterval.Invoke(reporter, null), 5000, 15000);
        registerFailure.Invoke(reporter, null);
        Assert.InRange((int)nextInterval.Invoke(reporter, null), 3 * 5000, 3 * 15000);
        SetField(reporter, "_firstFailureMs", NtpClock.GetUptimeMilliseconds() - 600000L);
        registerFailure.Invoke(reporter, null);
        Assert.True(disconnected);
        disconnected = null;
        registerFailure.Invoke(reporter, null);
        Assert.Null(disconnected);
    }

    [Fact]
    public void RandomPickerAvoidsItsLastFiveValuesWithinTheRange()
    {
        string key = "test-" + Guid.NewGuid();
        List<int> picks = Enumerable.Range(0, 60).Select(i => RandomPicker.PickRecentlyUnique(key, 5, 5)).ToList();
        Assert.All(picks, v => Assert.InRange(v, 1, 10));
        for (int i = 1; i < picks.Count; i++)
        {
            Assert.DoesNotContain(picks[i], picks.Skip(Math.Max(0, i - 5)).Take(Math.Min(i, 5)));
        }
        Assert.Equal(7, RandomPicker.PickRecentlyUnique(key + "x", 7, -3));
        Assert.Equal(3000, RandomPicker.PickThousandfold(key + "y", 3, 0));
    }

    [Fact]
    public void RetryThrottleRefusesWithinItsCooldownUntilReset()
    {
        RetryThrottle throttle = new RetryThrottle(30);
        Assert.True(throttle.TryAcquire(out int remaining));
        Assert.Equal(0, remaining);
        Assert.False(throttle.TryAcquire(out remaining));
        Assert.InRange(remaining, 29, 30);
        throttle.Reset();
        Assert.True(throttle.TryAcquire(out remaining));
        RetryThrottle open = new RetryThrottle(0);
        Assert.True(open.TryAcquire(out remaining));
        Assert.True(open.TryAcquire(out remaining));
    }

    [Fact]
    public void RedactorsDropTextWithACredentialUrlAndCleanTextIsFlattenedAndCut()
    {
        Assert.Null(IpAddressRedactor.SanitizeLog(null));
        Assert.Equal("", IpAddressRedactor.SanitizeMessage(""));
        // The redaction patterns are hidden strings and stand as their placeholders, so only text
        // holding a placeholder matches: a credential URL drops the whole text.
        string withCredentials = "GET " + StringDecoder2.ResolveString(1901925406) + " failed";
        Assert.Null(IpAddressRedactor.SanitizeLog(withCredentials));
        Assert.Equal("", TextSanitizer.CleanText(withCredentials, 0));
        Assert.Equal("plain text", IpAddressRedactor.SanitizeLog("plain text"));
        Assert.Equal("", TextSanitizer.CleanText(null, 10));
        Assert.Equal("line one line", TextSanitizer.CleanText("  line one\rline  ", 0));
        Assert.Equal("abcdef".Substring(0, 3) + StringDecoder2.ResolveString(1901872661), TextSanitizer.CleanText("abcdef", 3));
    }
}

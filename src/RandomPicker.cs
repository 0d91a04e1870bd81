using System;
using System.Collections.Generic;

/// <summary>
/// Random number helpers.
///
/// <para>
/// This class exists because we often need a "uniform" random number within a
/// small range, while avoiding repeating the recently used value.
/// </para>
///
/// <para>
/// Design notes:
/// - We use System.Random (fast, low overhead). We do not use cryptographic RNG.
/// - Uniformity: sampling is uniform over the base integer range [minBase, maxBase].
/// - Anti-repeat: we keep a small per-key ring buffer of recently returned base values.
///   If we see a repeated value, we resample a few times, but we always return a value
///   that was produced by a uniform draw over the range (we do not bias-reject).
/// - Thread-safety: all queues for a key are protected by a lock, and Random is guarded
///   by the same lock (System.Random is not thread-safe).
/// </para>
/// </summary>
internal static class RandomPicker
{
    /// <summary>
    /// Backing RNG. Access is always guarded by <c>syncRoot</c>.
    /// </summary>
    private static readonly Random rng = new Random();

    /// <summary>
    /// Global lock for the anti-repeat store and RNG access.
    /// </summary>
    private static readonly object syncRoot = new object();

    /// <summary>
    /// Per-key queues that keep the most recent base values we returned.
    /// </summary>
    private static readonly Dictionary<string, Queue<int>> recentStore =
        new Dictionary<string, Queue<int>>();

    /// <summary>
    /// Returns a uniform random integer in [base-jitter, base+jitter] and tries to avoid
    /// repeating values that were returned recently for the same key.
    /// </summary>
    /// <param name="key">Logical key</param>
    /// <param name="baseValue">Center value</param>
    /// <param name="jitter">Plus/minus range; if negative, treated as 0</param>
    /// <returns>Random integer within range</returns>
    public static int PickRecentlyUnique(string key, int baseValue, int jitter)
    {
        // Normalize jitter: negative does not make sense; treat as 0.
        if (jitter < 0)
        {
            // A negative jitter is not mirrored, so a call with -3 behaves exactly like a call
            // with 0.
            jitter = 0;
        }

        // Compute the integer range.
        int minBase = baseValue - jitter;
        // Callers are expected to keep baseValue ± jitter within int range; the sums are not
        // checked.
        int maxBase = baseValue + jitter;

        // Defensive: ensure min is at least 1 and max is not below min.
        if (minBase < 1)
        {
            // The floor of 1 also applies to a zero-width range. For example, base 0 with jitter 0
            // gives [1..1] and always returns 1.
            minBase = 1;
        }
        if (maxBase < minBase)
        {
            maxBase = minBase;
        }

        // One lock serves every key, so callers with different keys still take turns here.
        lock (syncRoot)
        {
            // Get or create the queue for this key.
            Queue<int> q;
            // Keys are never removed, so each distinct key keeps its own history for the process
            // lifetime. A null key makes the dictionary throw.
            if (!recentStore.TryGetValue(key, out q))
            {
                q = new Queue<int>();
                recentStore[key] = q;
            }

            // Sample a uniform integer. If we see a value we returned recently for this key,
            // draw again, up to 20 draws in total. This keeps the distribution uniform over
            // the full range (we never "walk" the number by adding small increments).
            //
            // Note: Next(minBase, maxBase + 1) is uniform over [minBase..maxBase].
            int v;
            int tries = 0;
            do
            {
                // The upper bound is exclusive, hence the +1. If maxBase is int.MaxValue, the +1
                // wraps and Next throws ArgumentOutOfRangeException.
                v = rng.Next(minBase, maxBase + 1);
                tries++;
            }
            while (q.Contains(v) && tries < 20);

            // Save the value in the ring buffer. Keep a small history (5) per key.
            q.Enqueue(v);
            // The history holds at most 5 values per key. A repeated value is still enqueued and
            // counts toward those 5.
            while (q.Count > 5)
            {
                q.Dequeue();
            }

            return v;
        }
    }

    /// <summary>
    /// Returns an integer jittered by a percentage of the base value.
    /// Example: baseValue=1000, jitPct=0.05 => jitter=50 => result in [950..1050].
    /// </summary>
    /// <param name="key">Logical key</param>
    /// <param name="baseValue">Center value</param>
    /// <param name="jitPct">Percentage in range (e.g. 0.05 for 5%). Negative uses abs() for safety.</param>
    /// <returns>Random integer within range</returns>
    public static int PickByFraction(string key, int baseValue, double jitPct)
    {
        // jitPct can be negative; we treat it as magnitude.
        int jitter = (int)Math.Round(baseValue * Math.Abs(jitPct));
        // A negative baseValue yields a negative jitter, which is then treated as 0. For example,
        // base -200 with 0.1 gives jitter -20, then 0, so the result is 1 after the floor.
        return PickRecentlyUnique(key, baseValue, jitter);
    }

    /// <summary>
    /// Returns the picked value multiplied by 1000 (e.g. seconds to milliseconds).
    /// </summary>
    public static int PickThousandfold(string key, int baseSec, int jitterSec)
    {
        // The multiplication is unchecked, so results above 2147483 seconds wrap around.
        return PickRecentlyUnique(key, baseSec, jitterSec) * 1000;
    }
}

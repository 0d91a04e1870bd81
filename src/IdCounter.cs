/*
 * Hands out increasing ids safely across threads.
 */
using System.Threading;

public sealed class IdCounter
{
    private int _current;

    public uint Next()
    {
        // The first call returns 1; after int.MaxValue the counter wraps negative, and the cast
        // continues the sequence at 2147483648.
        return (uint)Interlocked.Increment(ref _current);
    }
}

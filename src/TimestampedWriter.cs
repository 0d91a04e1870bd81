/*
 * Writes text to a stream with a prefix holding DateTime.Now at call time, added in front of each
 * Write(string) and WriteLine(string) call; other overloads are inherited unchanged.
 */
using System;
using System.IO;

public sealed class TimestampedWriter : StreamWriter
{
    public TimestampedWriter(Stream stream) : base(stream)
    {
    }

    private string GetPrefix()
    {
        return StringDecoder2.ResolveString(1901978197) + DateTime.Now.ToString(StringDecoder2.ResolveString(1901978221)) + StringDecoder2.ResolveString(1901978507);
    }

    public override void WriteLine(string value)
    {
        base.WriteLine(GetPrefix() + value);
    }

    public override void Write(string value)
    {
        base.Write(GetPrefix() + value);
    }
}

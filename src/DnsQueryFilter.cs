/*
 * Decides whether a raw IPv4 packet is a DNS query for one of a configured set of domain patterns,
 * and counts parsed and matching queries. MatchPacket walks the IPv4 and UDP headers to the DNS
 * question, ReadQueryName turns its labels into a lowercase dotted name, and IsMatch tries the
 * patterns in order through MatchesPattern, which handles exact names and pieces split on '*'.
 * Both counters use Interlocked reads and increments.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class DnsQueryFilter
{
    private readonly string[] patterns;
    private long receivedCount;
    private long matchedCount;

    public DnsQueryFilter(string[] domains)
    {
        if (domains == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1901918754));
        }
        patterns = new string[domains.Length];
        for (int i = 0; i < domains.Length; i++)
        {
            patterns[i] = domains[i].ToLowerInvariant();
        }
    }

    public long GetReceivedCount()
    {
        return Interlocked.Read(ref receivedCount);
    }

    public long GetMatchedCount()
    {
        return Interlocked.Read(ref matchedCount);
    }

    public bool MatchPacket(byte[] packet, int offset, int length)
    {
        // 28 bytes is the smallest IPv4 header (20) plus a UDP header (8).
        if (length < 28)
        {
            return false;
        }
        if ((packet[offset] >> 4) != 4)
        {
            return false;
        }
        // The low nibble of the first byte is the header length in 32-bit words; 0x45 gives 5 * 4
        // = 20 bytes, and IP options make it longer.
        int headerLength = (packet[offset] & 0xF) * 4;
        if (headerLength < 20 || length < headerLength + 8)
        {
            return false;
        }
        if (packet[offset + 9] != 17)
        {
            return false;
        }
        int udpStart = offset + headerLength;
        if ((ushort)((packet[udpStart + 2] << 8) | packet[udpStart + 3]) != 53)
        {
            return false;
        }
        int dnsStart = udpStart + 8;
        int dnsLength = length - (dnsStart - offset);
        if (dnsLength < 17)
        {
            return false;
        }
        // The top flags bit marks a response, so replies are skipped and only queries go on; a
        // question count of zero is rejected just below.
        if (((ushort)((packet[dnsStart + 2] << 8) | packet[dnsStart + 3]) & 0x8000) != 0)
        {
            return false;
        }
        if ((ushort)((packet[dnsStart + 4] << 8) | packet[dnsStart + 5]) == 0)
        {
            return false;
        }
        // The question name starts right after the 12-byte DNS header, and reading is bounded by
        // the bytes that length covers.
        string name = ReadQueryName(packet, dnsStart + 12, dnsStart + dnsLength);
        if (name == null)
        {
            return false;
        }
        // Only packets that reach a readable name are counted as received, so receivedCount is not
        // a count of every packet passed in.
        Interlocked.Increment(ref receivedCount);
        if (IsMatch(name))
        {
            Interlocked.Increment(ref matchedCount);
            return true;
        }
        return false;
    }

    private static string ReadQueryName(byte[] packet, int start, int end)
    {
        try
        {
            StringBuilder builder = new StringBuilder(64);
            int position = start;
            int remainingLabels = 64;
            while (position < end && remainingLabels-- > 0)
            {
                byte labelLength = packet[position++];
                if (labelLength == 0)
                {
                    break;
                }
                // Compression pointers and any other length byte with either top bit set are
                // refused, so a name is read only from inline labels.
                if ((labelLength & 0xC0u) != 0)
                {
                    return null;
                }
                if (labelLength > 63)
                {
                    return null;
                }
                if (position + labelLength > end)
                {
                    return null;
                }
                if (builder.Length > 0)
                {
                    builder.Append('.');
                }
                for (int i = 0; i < labelLength; i++)
                {
                    byte character = packet[position + i];
                    if (character < 32 || character > 126)
                    {
                        return null;
                    }
                    builder.Append((char)character);
                }
                position += labelLength;
                if (builder.Length > 253)
                {
                    return null;
                }
            }
            // Reaching end without a zero byte, or stopping after 64 labels, still returns what
            // was read; any exception, such as an index past the array, returns null.
            return builder.ToString().ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private bool IsMatch(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        for (int i = 0; i < this.patterns.Length; i++)
        {
            if (MatchesPattern(this.patterns[i], name))
            {
                return true;
            }
        }
        return false;
    }

    private static bool MatchesPattern(string pattern, string name)
    {
        if (pattern.IndexOf('*') < 0)
        {
            return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        }
        string[] parts = pattern.Split('*');
        int position = 0;
        bool anchoredStart = !pattern.StartsWith(StringDecoder2.ResolveString(1901918783));
        bool anchoredEnd = !pattern.EndsWith(StringDecoder2.ResolveString(1901918783));
        for (int i = 0; i < parts.Length; i++)
        {
            string text = parts[i];
            if (text.Length == 0)
            {
                continue;
            }
            // An end-anchored last piece is taken at its last occurrence, so an earlier copy of it
            // in the name does not hide the one at the end.
            int index = i == parts.Length - 1 && anchoredEnd ? name.LastIndexOf(text, StringComparison.OrdinalIgnoreCase) : name.IndexOf(text, position, StringComparison.OrdinalIgnoreCase);
            // IndexOf from a start position returns only -1 or an index at or after it, so this
            // rejects a missing piece; the LastIndexOf branch can also land before position, when
            // the last copy overlaps text already consumed.
            if (index < position)
            {
                return false;
            }
            if ((i == 0 & anchoredStart) && index != 0)
            {
                return false;
            }
            position = index + text.Length;
        }
        if (anchoredEnd && position != name.Length)
        {
            return false;
        }
        return true;
    }
}

/*
 * Checks raw IPv4 TCP packets for a TLS ClientHello, reads its server name, and tells the caller
 * whether the packet belongs to a flow whose name matches a blocked pattern. Flows are tracked per
 * source/destination address and port in a size-bounded dictionary. A flow starts as New, becomes
 * Dropped or Pending after a ClientHello with a name, and after that is answered from the table
 * without parsing. The table is guarded by _lock, and the counters are updated with Interlocked.
 * PurgeExpired must be called by the owner to drop idle flows; otherwise entries leave only
 * through capacity eviction.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

/// <summary>Loc goi TLS ClientHello theo ten mien SNI tren tung luong TCP.</summary>
public sealed partial class TlsSniFilter
{
    /// <summary>
    /// Holds a lowercased copy of the patterns, so later changes to the caller's array have no
    /// effect.
    /// </summary>
    private readonly string[] _blockedDomains;
    private readonly Dictionary<FlowKey, FlowEntry> _table;
    private readonly int _maxSize;
    /// <summary>
    /// A flow whose LastSeen is older than this many milliseconds is removed by PurgeExpired. The
    /// default of 300000 is five minutes.
    /// </summary>
    private readonly long _ttlMs;
    private long _totalHellos;
    private long _totalBlocked;
    /// <summary>
    /// Counts each blocked ClientHello plus every later packet seen on a Dropped flow, so it is
    /// always at least _totalBlocked.
    /// </summary>
    private long _totalBlockHits;
    private readonly object _lock = new object();

    public TlsSniFilter(string[] blockedDomains, int maxSize = 4096, long ttlMs = 300000)
    {
        if (blockedDomains == null) throw new ArgumentNullException(nameof(blockedDomains));
        _blockedDomains = new string[blockedDomains.Length];
        for (int i = 0; i < blockedDomains.Length; i++)
            _blockedDomains[i] = blockedDomains[i].ToLowerInvariant();
        _table = new Dictionary<FlowKey, FlowEntry>(maxSize);
        _maxSize = maxSize;
        _ttlMs = ttlMs;
    }

    /// <summary>
    /// Passing this empty array creates a filter that tracks flows but never blocks.
    /// </summary>
    public static readonly string[] NoPatterns = new string[0];

    // ====================================================================
    // COUNTERS
    // ====================================================================
    public long GetHelloCount() { return Interlocked.Read(ref _totalHellos); }
    public long GetBlockedCount() { return Interlocked.Read(ref _totalBlocked); }
    public long GetBlockHitCount() { return Interlocked.Read(ref _totalBlockHits); }

    public int GetFlowCount()
    {
        lock (_lock) { return _table.Count; }
    }

    /// <summary>Kiem tra goi tin IP. Tra ve true neu goi thuoc luong bi chan.</summary>
    public bool TryInspectPacket(byte[] data, int offset, int length)
    {
        // Nothing shorter than a minimal IPv4 header is inspected.
        if (length < 20) return false;

        // IPv4 header min 20 bytes
        if ((data[offset] >> 4) != 4) return false;
        // The header length field counts 32-bit words. A first byte of 0x45 gives 5 × 4 = 20
        // bytes.
        int ipHdrLen = (data[offset] & 0x0F) * 4;
        if (ipHdrLen < 20 || length < ipHdrLen) return false;

        // Protocol must be TCP (byte 9)
        if (data[offset + 9] != 6) return false; // 6=TCP

        // Addresses are read in network byte order and used only as key parts.
        uint srcIp = ReadBE32(data, offset + 12);
        uint dstIp = ReadBE32(data, offset + 16);

        int transOff = offset + ipHdrLen;
        int transLen = length - ipHdrLen;
        if (transLen < 20) return false;

        ushort srcPort = ReadBE16(data, transOff);
        ushort dstPort = ReadBE16(data, transOff + 2);
        // The TCP data offset is the high nibble of byte 12, in words. 0x50 gives 20 bytes, and
        // 0x80 gives 32 bytes with options.
        int dataOff = (data[transOff + 12] >> 4 & 0x0F) * 4;
        if (dataOff < 20 || transLen < dataOff) return false;

        // The key depends on direction. Replies with swapped addresses and ports form a separate
        // flow entry.
        FlowKey fp = new FlowKey
        {
            SourceAddress = srcIp, DestAddress = dstIp,
            SourcePort = srcPort, DestPort = dstPort
        };

        long nowMs = NowMs();

        FlowEntry meta;
        lock (_lock)
        {
            // A known flow gets its LastSeen refreshed. Dropped answers true and counts a hit.
            // Pending answers false without parsing. New falls through, so each packet is parsed
            // until one yields a name.
            if (_table.TryGetValue(fp, out meta))
            {
                meta.LastSeen = nowMs;
                if (meta.State == CacheState.Dropped)
                {
                    Interlocked.Increment(ref _totalBlockHits);
                    return true;
                }
                if (meta.State == CacheState.Pending) return false;
            }
            else
            {
                // When the table is full, a quarter is evicted before the new flow is added, so
                // the count never exceeds _maxSize.
                if (_table.Count >= _maxSize) EvictOldest(nowMs);
                meta = new FlowEntry { State = CacheState.New, LastSeen = nowMs };
                _table[fp] = meta;
            }
        }

        // TLS record: Handshake (22), ClientHello (1)
        int tlsOff = transOff + dataOff;
        int tlsLen = length - (tlsOff - offset);
        // Nine bytes cover the 5-byte record header and the 4-byte handshake header. Byte 0 is the
        // record type and byte 5 the handshake type.
        if (tlsLen < 9) return false;
        if (data[tlsOff] != 22) return false;
        if (data[tlsOff + 5] != 1) return false;

        // When no name is found, the flow stays New, so the next packet on it is parsed again.
        string host = ExtractSniFromPacket(data, tlsOff, tlsLen);
        if (host == null) return false;

        bool blocked = IsBlockedDomain(host);
        lock (_lock)
        {
            meta.State = blocked ? CacheState.Dropped : CacheState.Pending;
            meta.Host = host;
            meta.LastSeen = nowMs;
        }

        Interlocked.Increment(ref _totalHellos);
        if (blocked)
        {
            Interlocked.Increment(ref _totalBlocked);
            Interlocked.Increment(ref _totalBlockHits);
            return true;
        }
        return false;
    }

    public int PurgeExpired()
    {
        int removed = 0;
        long nowMs = NowMs();
        long cutoff = nowMs - _ttlMs;
        lock (_lock)
        {
            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            var expired = new List<FlowKey>();
            foreach (var kvp in _table)
                if (kvp.Value.LastSeen < cutoff) expired.Add(kvp.Key);
            foreach (var key in expired)
            {
                _table.Remove(key);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Results come in dictionary order. A host appears once for each dropped flow carrying it. The
    /// count is checked only after adding, so a max of 0 or less still returns one host when any
    /// exists.
    /// </summary>
    public List<string> GetBlockedHosts(int max)
    {
        var list = new List<string>();
        lock (_lock)
        {
            foreach (var kvp in _table)
            {
                if (kvp.Value.State == CacheState.Dropped && !string.IsNullOrEmpty(kvp.Value.Host))
                {
                    list.Add(kvp.Value.Host);
                    if (list.Count >= max) break;
                }
            }
        }
        return list;
    }

    public List<string> GetHostReport(int max)
    {
        var list = new List<string>();
        lock (_lock)
        {
            foreach (var kvp in _table)
            {
                if (!string.IsNullOrEmpty(kvp.Value.Host))
                {
                    // Flows with a host are labelled "DETECTED" when Dropped and "HIT" otherwise,
                    // which in practice means Pending.
                    string s = kvp.Value.State == CacheState.Dropped ? "DETECTED" : "HIT";
                    list.Add(s + "|" + kvp.Value.Host);
                    if (list.Count >= max) break;
                }
            }
        }
        return list;
    }

    // ====================================================================
    // INTERNAL
    // ====================================================================
    private static string ExtractSniFromPacket(byte[] data, int offset, int length)
    {
        try
        {
            int end = offset + length;
            // Skips the 5-byte record header, the 4-byte handshake header, the 2-byte version and
            // the 32-byte random, landing on the session ID length byte. With offset 0, pos is 43.
            int pos = offset + 5 + 4; pos += 2; pos += 32;
            if (pos >= end) return null;
            // Session ID (bỏ qua)
            int sLen = data[pos++]; pos += sLen;
            // Cipher suites
            if (pos + 1 >= end) return null;
            // The cipher suite block has a 2-byte length, and both the length and the block are
            // skipped.
            int cLen = ReadBE16(data, pos); pos += 2 + cLen;
            if (pos >= end) return null;
            // Compression methods
            int mLen = data[pos++]; pos += mLen;
            if (pos + 1 >= end) return null;
            // The extensions end is clamped to the packet end. A ClientHello split across segments
            // is scanned only as far as this packet, and it yields null when the name lies beyond
            // that point.
            int extTotal = ReadBE16(data, pos); pos += 2;
            int extEnd = pos + extTotal;
            if (extEnd > end) extEnd = end;

            // TLS extensions
            while (pos + 3 < extEnd)
            {
                int extType = ReadBE16(data, pos);
                int extLen = ReadBE16(data, pos + 2);
                pos += 4;
                // An extension claiming more bytes than remain aborts the whole parse instead of
                // reading a partial value.
                if (pos + extLen > extEnd) return null;
                if (extType == 0x0000)
                {
                    // Server Name List
                    if (extLen < 5) return null;
                    // byte[0..1]=list length, byte[2]=name type, byte[3..4]=name length
                    if (data[pos + 2] != 0) return null; // name type != 0
                    // The name must fit inside the extension (5 header bytes plus the name) and be
                    // 1–255 bytes long. Only the first entry in the list is read, and it is
                    // decoded as ASCII.
                    int nLen = ReadBE16(data, pos + 3);
                    if (5 + nLen > extLen) return null;
                    if (nLen <= 0 || nLen > 255) return null;
                    return Encoding.ASCII.GetString(data, pos + 5, nLen);
                }
                pos += extLen;
            }
            return null;
        }
        catch { return null; }
    }

    private bool IsBlockedDomain(string domain)
    {
        if (string.IsNullOrEmpty(domain)) return false;
        // The domain is lowercased here and the patterns in the constructor. MatchDomain also
        // ignores case.
        string domainLower = domain.ToLowerInvariant();
        for (int i = 0; i < _blockedDomains.Length; i++)
        {
            if (MatchDomain(_blockedDomains[i], domainLower)) return true;
        }
        return false;
    }

    /// <summary>
    /// A pattern without '*' must equal the domain. Otherwise the pieces between stars must appear
    /// in order, and the first and last pieces must sit at the start and end unless a star sits
    /// there. For "*.example.com", the name "a.example.com" matches: ".example.com" is found at 1,
    /// pos ends at 13, which equals the length. The name "example.com" fails because the piece is
    /// not found.
    /// </summary>
    private static bool MatchDomain(string pattern, string domain)
    {
        if (pattern.IndexOf('*') < 0)
            return domain.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        string[] parts = pattern.Split('*');
        int pos = 0;
        bool anchorStart = !pattern.StartsWith("*");
        bool anchorEnd = !pattern.EndsWith("*");
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Empty pieces come from leading, trailing or repeated stars and are skipped.
            if (part.Length == 0) continue;
            // An end-anchored last piece is taken at its last occurrence, so an earlier copy of it
            // in the name does not hide the one at the end.
            int idx = i == parts.Length - 1 && anchorEnd ? domain.LastIndexOf(part, StringComparison.OrdinalIgnoreCase) : domain.IndexOf(part, pos, StringComparison.OrdinalIgnoreCase);
            // This rejects both a missing piece (-1) and a last piece whose final occurrence
            // starts before the end of the previous match.
            if (idx < pos) return false;
            if (i == 0 && anchorStart && idx != 0) return false;
            pos = idx + part.Length;
        }
        if (anchorEnd && pos != domain.Length) return false;
        return true;
    }

    private void EvictOldest(long nowMs)
    {
        // Evict oldest 25% of entries by LastSeen
        int evictCount = _maxSize / 4;
        if (evictCount < 1) evictCount = 1;
        var entries = new KeyValuePair<FlowKey, long>[_table.Count];
        int i = 0;
        foreach (var kvp in _table)
            entries[i++] = new KeyValuePair<FlowKey, long>(kvp.Key, kvp.Value.LastSeen);
        Array.Sort(entries, (a, b) => a.Value.CompareTo(b.Value));
        for (i = 0; i < evictCount && i < entries.Length; i++)
            _table.Remove(entries[i].Key);
    }

    private static long NowMs()
    {
        // Returns milliseconds since the Unix epoch in UTC. It is used for LastSeen and for the
        // TTL cutoff.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    private static uint ReadBE32(byte[] buf, int off)
    {
        return ((uint)buf[off] << 24) | ((uint)buf[off + 1] << 16) | ((uint)buf[off + 2] << 8) | (uint)buf[off + 3];
    }

    private static ushort ReadBE16(byte[] buf, int off)
    {
        return (ushort)((buf[off] << 8) | buf[off + 1]);
    }

    /// <summary>
    /// This is a class, so the reference from TryGetValue can be changed in place without writing
    /// it back into the table.
    /// </summary>
    private sealed class FlowEntry
    {
        public CacheState State;
        public long LastSeen;
        public string Host;
    }

    public struct FlowKey : IEquatable<FlowKey>
    {
        public uint SourceAddress;
        public uint DestAddress;
        public ushort SourcePort;
        public ushort DestPort;

        public bool Equals(FlowKey other)
        {
            return SourceAddress == other.SourceAddress && DestAddress == other.DestAddress
                && SourcePort == other.SourcePort && DestPort == other.DestPort;
        }

        public override bool Equals(object obj)
        {
            return obj is FlowKey && Equals((FlowKey)obj);
        }

        public override int GetHashCode()
        {
            // Combines the four parts with multiplier 31. The casts and multiplications wrap in
            // the default unchecked context.
            return (((int)SourceAddress * 31 + (int)DestAddress) * 31 + SourcePort) * 31 + DestPort;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

/// <summary>
/// QUIC Initial filter - 5-tuple keyed cache of SNI decisions
///
/// KEY: (src_ip, dst_ip, src_port, dst_port) of the UDP flow
///
/// CAPACITY: Max entries via maxEntries constructor parameter (default 4096).
///   When full, the quarter of entries with the oldest last-seen time is evicted.
///
/// STALE ENTRY HANDLING:
/// - RemoveExpiredEntries drops entries not seen for ttlMs milliseconds.
/// - An entry whose SNI could not be extracted stays pending, so later packets
///   of the same 5-tuple are parsed again.
///
/// THREAD SAFETY:
/// - Lock covers all cache reads/writes. Counters use Interlocked.
/// </summary>
public sealed class QuicInitialFilter
{
    // FIELDS

    private readonly string[] domains;
    private readonly Dictionary<ConnectionKey, CacheEntry> entries;

    private readonly int maxEntries;
    private readonly long ttlMs;

    private long decryptedCount;
    private long matchedCount;
    private long cacheHitCount;
    private long decryptFailureCount;
    private long badVersionCount;
    private long missingFlagCount;
    private long reservedBitsCount;
    private long badRecordCount;
    private long malformedCount;
    private long cryptoErrorCount;
    private long badPayloadCount;
    private long emptyHostCount;

    private readonly object lockObj = new object();

    // CONSTRUCTOR

    /// <summary>
    /// QUIC Initial filter constructor.
    /// </summary>
    /// <param name="blockedMatchers">Blocked domain patterns (with * wildcards)</param>
    /// <param name="maxEntries">Maximum entries (default: 4096)</param>
    /// <param name="ttlMs">TTL</param>
    public QuicInitialFilter(string[] blockedMatchers, int maxEntries = 4096, long ttlMs = 300000)
    {
        // A null element inside blockedMatchers still throws NullReferenceException at
        // ToLowerInvariant.
        if (blockedMatchers == null)
            throw new ArgumentNullException("blockedMatchers");

        // Lowercase matchers once at construction
        this.domains = new string[blockedMatchers.Length];
        for (int i = 0; i < blockedMatchers.Length; i++)
            this.domains[i] = blockedMatchers[i].ToLowerInvariant();

        // A negative maxEntries makes this constructor throw ArgumentOutOfRangeException.
        this.entries = new Dictionary<ConnectionKey, CacheEntry>(maxEntries);

        this.maxEntries = maxEntries;
        this.ttlMs = ttlMs;
    }

    public long GetDecryptedCount()
    {
        return Interlocked.Read(ref decryptedCount);
    }

    public long GetMatchedCount()
    {
        return Interlocked.Read(ref matchedCount);
    }

    public long GetCacheHitCount()
    {
        return Interlocked.Read(ref cacheHitCount);
    }

    public long GetDecryptFailureCount()
    {
        return Interlocked.Read(ref decryptFailureCount);
    }

    public long GetBadVersionCount()
    {
        return Interlocked.Read(ref badVersionCount);
    }

    public long GetMissingFlagCount()
    {
        return Interlocked.Read(ref missingFlagCount);
    }

    public long GetReservedBitsCount()
    {
        return Interlocked.Read(ref reservedBitsCount);
    }

    public long GetBadRecordCount()
    {
        return Interlocked.Read(ref badRecordCount);
    }

    public long GetMalformedCount()
    {
        return Interlocked.Read(ref malformedCount);
    }

    public long GetCryptoErrorCount()
    {
        return Interlocked.Read(ref cryptoErrorCount);
    }

    public long GetBadPayloadCount()
    {
        return Interlocked.Read(ref badPayloadCount);
    }

    public long GetEmptyHostCount()
    {
        return Interlocked.Read(ref emptyHostCount);
    }

    /// <summary>
    /// Get current count of entries in cache.
    /// </summary>
    public int GetEntryCount()
    {
        lock (lockObj)
        {
            return entries.Count;
        }
    }

    /// <summary>
    /// Process an IPv4 packet carrying a UDP datagram as QUIC Initial.
    /// </summary>
    /// <param name="payload">Packet data</param>
    /// <param name="offset">Start offset in payload</param>
    /// <param name="length">Packet length</param>
    /// <returns>True if SNI is blocked, false otherwise</returns>
    public bool TryProcessInitialPacket(byte[] payload, int offset, int length)
    {
        // Quick minimum check
        if (length < 20)
        {
            return false;
        }

        // IPv4 version must be 4
        if (((payload[offset] >> 4) & 0x0F) != 4)
        {
            return false;
        }

        // Calculate IPv4 header length
        int ipHeaderLen = (payload[offset] & 0x0F) * 4;

        // IHL counts 4-byte words. For example, 0x45 gives 20 bytes and 0x4F gives 60.
        if (ipHeaderLen < 20 || length < ipHeaderLen)
        {
            return false;
        }

        // Must be UDP at IPv4 level
        if (payload[offset + 9] != 17) // UDP
        {
            return false;
        }

        // IPv4 addresses are bytes 12-15 (source) and 16-19 (destination)
        uint srcIp = ExtractIp(payload, offset + 12);
        uint dstIp = ExtractIp(payload, offset + 16);

        // UDP header starts after IPv4 header
        int udpOffset = offset + ipHeaderLen;
        // The UDP length is derived from the caller's length, not from the IPv4 total length or
        // the UDP length field.
        int udpLength = length - ipHeaderLen;

        if (udpLength < 8)
        {
            return false;
        }

        // Extract UDP ports
        ushort srcPort = ExtractPort(payload, udpOffset);
        ushort dstPort = ExtractPort(payload, udpOffset + 2);

        // QUIC typically uses port 443
        if (dstPort != 443 && dstPort != 80)
        {
            return false;
        }

        // Build 5-tuple key
        ConnectionKey key = new ConnectionKey
        {
            SourceAddress = srcIp,
            DestinationAddress = dstIp,
            SourcePort = srcPort,
            DestinationPort = dstPort
        };

        long now = NowMs();

        CacheEntry entry;

        // Check cache: re-parse on same 5-tuple while the entry is still pending
        lock (lockObj)
        {
            // A Blocked or Allowed entry answers every later packet of the flow without parsing.
            // Only Pending entries are parsed again.
            if (entries.TryGetValue(key, out entry))
            {
                entry.LastSeenMs = now;

                if (entry.State == EntryState.Blocked)
                {
                    Interlocked.Increment(ref cacheHitCount);
                    return true;
                }
                else if (entry.State == EntryState.Allowed)
                {
                    return false;
                }
                // else: pending, fall through to parse
            }
            else
            {
                // Cache full check.
                if (entries.Count >= maxEntries)
                {
                    EvictOldestEntryLocked(now);
                }

                // The Pending entry is inserted before any parsing, so a flow that never yields an
                // SNI still holds a slot until it is evicted or expires.
                entry = new CacheEntry
                {
                    State = EntryState.Pending,
                    LastSeenMs = now
                };
                entries[key] = entry;
            }
        }

        // QUIC packet starts after the UDP header
        int quicOffset = udpOffset + 8;
        int quicLength = udpLength - 8;

        // Returning here leaves the entry Pending, so a later packet of the flow is parsed.
        if (quicLength < 30)
        {
            return false;
        }

        // Attempt QUIC SNI extraction
        string sni = ExtractSniFromInitial(payload, quicOffset, quicLength);

        // If no SNI found, leave the entry pending so the next packet of the flow is parsed again
        if (sni == null)
        {
            // Every null SNI is counted here as well as under the specific reason counted inside
            // ExtractSniFromInitial.
            Interlocked.Increment(ref decryptFailureCount);
            return false;
        }

        bool blocked = IsBlockedDomain(sni);

        // This entry was fetched or created under the first lock. If eviction or expiry removed it
        // in between, this update reaches only the detached object, and the flow's next packet
        // starts a new Pending entry.
        lock (lockObj)
        {
            entry.State = blocked ? EntryState.Blocked : EntryState.Allowed;
            entry.Host = sni;
            entry.LastSeenMs = now;
        }

        Interlocked.Increment(ref decryptedCount);

        if (blocked)
        {
            Interlocked.Increment(ref matchedCount);
            // A first-time block is counted as a cache hit as well as a match.
            Interlocked.Increment(ref cacheHitCount);
            return true;
        }

        return false;
    }

    // INTERNAL

    /// <summary>
    /// Remove header protection from a QUIC v1 Initial packet, decrypt its payload and extract the SNI
    /// from the client_hello in its CRYPTO frames. Returns null and counts the reason on failure.
    /// </summary>
    private string ExtractSniFromInitial(byte[] data, int offset, int length)
    {
        try
        {
            byte firstByte = data[offset];

            // Long header flag
            if ((firstByte & 0x80) == 0)
            {
                Interlocked.Increment(ref badVersionCount);
                return null;
            }

            // Fixed bit
            if ((firstByte & 0x40) == 0)
            {
                Interlocked.Increment(ref missingFlagCount);
                return null;
            }

            // Packet type must be Initial (0)
            if ((byte)((firstByte >> 4) & 0x03) != 0)
            {
                // The type bits must be 0 (Initial); other long-header types are counted under
                // reservedBitsCount.
                Interlocked.Increment(ref reservedBitsCount);
                return null;
            }

            int q = offset + 1;
            int end = offset + length;

            // Version (4 bytes): must be QUIC v1
            if (q + 4 > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            int version = (data[q] << 24) | (data[q + 1] << 16) | (data[q + 2] << 8) | data[q + 3];
            q += 4;
            // Only version 1 is parsed; every other version is counted under badRecordCount.
            if (version != 1)
            {
                Interlocked.Increment(ref badRecordCount);
                return null;
            }

            // DCID length + DCID (0 - 20 bytes)
            if (q + 1 > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            int dcidLen = data[q++];
            if (dcidLen > 20 || q + dcidLen > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            // The DCID is kept because the session keys are derived from it below.
            byte[] dcid = new byte[dcidLen];
            Buffer.BlockCopy(data, q, dcid, 0, dcidLen);
            q += dcidLen;

            // SCID length + SCID (0 - 20 bytes)
            if (q + 1 > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            int scidLen = data[q++];
            if (scidLen > 20 || q + scidLen > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            q += scidLen;

            // Token length (varint) + token
            int tokenLen, vliSize;
            if (!ReadVarInt(data, q, end, out tokenLen, out vliSize))
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            q += vliSize;
            if (q + tokenLen > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            q += tokenLen;

            // Packet length (varint): packet number + protected payload
            int packetLen;
            if (!ReadVarInt(data, q, end, out packetLen, out vliSize))
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            q += vliSize;
            // packetLen covers the packet number and the protected payload, and must fit inside
            // the datagram.
            if (q + packetLen > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }

            int pnOffset = q;
            int packetEnd = q + packetLen;

            // Header protection sample starts 4 bytes after the packet number offset
            if (pnOffset + 4 + 16 > end)
            {
                Interlocked.Increment(ref malformedCount);
                return null;
            }
            byte[] sample = new byte[16];
            Buffer.BlockCopy(data, pnOffset + 4, sample, 0, 16);

            Hkdf.SessionKeys keys = Hkdf.DeriveSession(dcid);
            byte[] mask = Hkdf.EncryptBlock(keys.GetMacKey(), sample);

            // Unmask first byte and packet number
            byte unmaskedFirst = (byte)(firstByte ^ (mask[0] & 0x0F));
            // The packet number length is read from the two low bits of the unmasked first byte,
            // so it is 1 to 4 bytes. For example, low bits 01 give a 2-byte packet number. The
            // mask has to be applied before these bits are read.
            int pnLen = (unmaskedFirst & 0x03) + 1;
            byte[] packetNumber = new byte[pnLen];
            for (int i = 0; i < pnLen; i++)
            {
                packetNumber[i] = (byte)(data[pnOffset + i] ^ mask[1 + i]);
            }

            // Nonce = IV xor packet number (right aligned)
            byte[] nonce = new byte[12];
            Buffer.BlockCopy(keys.GetNonce(), 0, nonce, 0, 12);
            for (int i = 0; i < pnLen; i++)
            {
                // The packet number is xored into the last pnLen bytes of the 12-byte IV. A 2-byte
                // packet number changes only nonce[10] and nonce[11].
                nonce[12 - pnLen + i] ^= packetNumber[i];
            }

            // Associated data = unprotected header
            int headerLen = pnOffset + pnLen - offset;
            byte[] header = new byte[headerLen];
            Buffer.BlockCopy(data, offset, header, 0, headerLen);
            header[0] = unmaskedFirst;
            for (int i = 0; i < pnLen; i++)
            {
                header[headerLen - pnLen + i] = packetNumber[i];
            }

            int cipherOffset = pnOffset + pnLen;
            // The ciphertext ends at packetEnd, not at end, so bytes after this packet in the
            // datagram are left out.
            int cipherLen = packetEnd - cipherOffset;
            // The ciphertext must at least hold the 16-byte GCM tag.
            if (cipherLen < 16)
            {
                Interlocked.Increment(ref cryptoErrorCount);
                return null;
            }
            byte[] ciphertext = new byte[cipherLen];
            Buffer.BlockCopy(data, cipherOffset, ciphertext, 0, cipherLen);

            byte[] plaintext;
            try
            {
                plaintext = Hkdf.DecryptGcm(keys.GetKey(), nonce, header, ciphertext);
            }
            catch
            {
                Interlocked.Increment(ref cryptoErrorCount);
                return null;
            }

            byte[] crypto = ExtractClientHelloFromCrypto(plaintext);
            // Fewer than 4 bytes cannot hold the handshake type and the 3-byte length that
            // ExtractSni reads.
            if (crypto == null || crypto.Length < 4)
            {
                Interlocked.Increment(ref badPayloadCount);
                return null;
            }

            // Handshake type must be client_hello (1)
            if (crypto[0] != 1)
            {
                Interlocked.Increment(ref badPayloadCount);
                return null;
            }

            string sni = ExtractSni(crypto, 0, crypto.Length);
            if (sni == null)
            {
                Interlocked.Increment(ref emptyHostCount);
            }
            return sni;
        }
        catch
        {
            // Any read past the buffer that slips by the explicit checks is counted as malformed.
            Interlocked.Increment(ref malformedCount);
            return null;
        }
    }

    /// <summary>
    /// Check if SNI matches a blocked domain pattern.
    /// </summary>
    private bool IsBlockedDomain(string sni)
    {
        if (string.IsNullOrEmpty(sni))
        {
            return false;
        }

        string lowerSni = sni.ToLowerInvariant();

        for (int i = 0; i < domains.Length; i++)
        {
            if (MatchesWildcard(domains[i], lowerSni))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Match domain against wildcard matcher. Supports * as wildcard.
    /// </summary>
    private static bool MatchesWildcard(string matcher, string domain)
    {
        // Fast exact match if no wildcards
        if (matcher.IndexOf('*') < 0)
        {
            return domain.Equals(matcher, StringComparison.OrdinalIgnoreCase);
        }

        // Split by * and match segments sequentially
        string[] seg = matcher.Split('*');
        int found = 0;
        bool first = !matcher.StartsWith("*", StringComparison.Ordinal);
        bool last = !matcher.EndsWith("*", StringComparison.Ordinal);

        for (int i = 0; i < seg.Length; i++)
        {
            string part = seg[i];
            if (part.Length == 0)
                continue;

            // Each segment is searched from the end of the previous match, so segments must appear
            // in pattern order without overlapping.
            // An end-anchored last segment is taken at its last occurrence, so an earlier copy of
            // it in the domain does not hide the one at the end.
            int idx = i == seg.Length - 1 && last ? domain.LastIndexOf(part, StringComparison.OrdinalIgnoreCase) : domain.IndexOf(part, found, StringComparison.OrdinalIgnoreCase);
            if (idx < found)
                return false;

            // First segment must match at start if pattern doesn't start with *
            if (i == 0 && first && idx != 0)
                return false;

            found = idx + part.Length;
        }

        // Last segment must reach end of string if pattern doesn't end with *
        if (last && found != domain.Length)
            return false;

        return true;
    }

    /// <summary>
    /// Evict oldest entries (lock already held)
    /// </summary>
    private void EvictOldestEntryLocked(long now)
    {
        // Remove a quarter of maxEntries to avoid thrashing
        int toRemove = maxEntries / 4;
        if (toRemove < 1)
            toRemove = 1;

        // Order keys by last-seen time, oldest first, and remove the oldest
        ConnectionKey[] keys = new ConnectionKey[entries.Count];
        long[] stamps = new long[entries.Count];
        int n = 0;
        foreach (KeyValuePair<ConnectionKey, CacheEntry> kvp in entries)
        {
            keys[n] = kvp.Key;
            stamps[n] = kvp.Value.LastSeenMs;
            n++;
        }
        // Array.Sort orders stamps ascending and moves keys in step, so the first toRemove keys
        // are the least recently seen flows.
        Array.Sort(stamps, keys);
        for (int i = 0; i < toRemove && i < keys.Length; i++)
        {
            entries.Remove(keys[i]);
        }
    }

    /// <summary>
    /// Remove entries not seen for ttlMs. Returns the number removed.
    /// </summary>
    public int RemoveExpiredEntries()
    {
        int removed;
        // This is the cutoff, not the current time: entries last seen before NowMs() - ttlMs are
        // removed. With the default 300000 that is five minutes.
        long now = NowMs() - ttlMs;
        removed = 0;

        // Key snapshot before deleting
        lock (lockObj)
        {
            // The array is sized to the full count so every stale key fits. Removal waits until
            // enumeration has finished.
            ConnectionKey[] stale = new ConnectionKey[entries.Count];
            foreach (KeyValuePair<ConnectionKey, CacheEntry> kvp in entries)
            {
                if (kvp.Value.LastSeenMs < now) stale[removed++] = kvp.Key;
            }
            for (int i = 0; i < removed; i++) entries.Remove(stale[i]);
        }
        return removed;
    }

    public List<string> GetRecentHosts(int max)
    {
        List<string> list = new List<string>();

        lock (lockObj)
        {
            foreach (KeyValuePair<ConnectionKey, CacheEntry> kvp in entries)
            {
                if (string.IsNullOrEmpty(kvp.Value.Host))
                    continue;
                string state = (kvp.Value.State == EntryState.Blocked) ? "Blocked" : "Passed";
                list.Add(state + " " + kvp.Value.Host);
                if (list.Count >= max)
                    return list;
            }
        }
        return list;
    }

    /// <summary>
    /// Pack IPv4 address four bytes into uint.
    /// </summary>
    static uint ExtractIp(byte[] pkt, int offset)
    {
        return ((uint)pkt[offset] << 24) |
               ((uint)pkt[offset + 1] << 16) |
               ((uint)pkt[offset + 2] << 8) |
               ((uint)pkt[offset + 3]);
    }

    /// <summary>
    /// Extract port from UDP header.
    /// </summary>
    static ushort ExtractPort(byte[] pkt, int offset)
    {
        return (ushort)((pkt[offset] << 8) | pkt[offset + 1]);
    }

    /// <summary>
    /// Read a QUIC variable length integer. Returns false if no valid value found.
    /// </summary>
    private static bool ReadVarInt(byte[] data, int start, int end, out int value, out int size)
    {
        value = 0;
        size = 0;

        if (start >= end)
            return false;
        
        int firstByte = data[start];
        int prefix = (firstByte & 0xC0) >> 6;
        // The top two bits select a size of 1, 2, 4 or 8 bytes. For example, 0x44 0xD0 has prefix
        // 1, a size of 2 and a value of 0x04D0 = 1232.
        int byteLen = 1 << prefix;

        if (start + byteLen > end)
            return false;
        
        ulong parsed = (ulong)(firstByte & 0x3F);

        for (int i = 1; i < byteLen; i++)
        {
            parsed = (parsed << 8) | data[start + i];
        }

        // Values above int.MaxValue are rejected rather than truncated, so callers can treat them
        // as int lengths and offsets.
        if (parsed > int.MaxValue)
            return false;
        
        value = (int)parsed;
        size = byteLen;
        return true;
    }

    /// <summary>
    /// Parse decrypted QUIC frames and reassemble the CRYPTO frame data into one contiguous buffer starting at offset zero.
    /// </summary>
    private static byte[] ExtractClientHelloFromCrypto(byte[] pkt)
    {
        int pos = 0;
        int limit = pkt.Length;

        List<KeyValuePair<long, byte[]>> frags = new List<KeyValuePair<long, byte[]>>();

        while (pos < limit)
        {
            byte type = pkt[pos++];

            switch (type)
            {
                case 0x00: // padding (ignored)
                    break;

                case 0x01: // ping (ignored)
                    break;

                case 0x02: // ack
                case 0x03: // ack_ecn
                    int tmp;
                    int vliSize;
                    if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                    pos += vliSize; // largest acknowledged
                    if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                    pos += vliSize; // ack delay
                    if (!ReadVarInt(pkt, pos, limit, out int count, out vliSize)) return null;
                    pos += vliSize; // ack range count
                    if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                    pos += vliSize; // first ack range
                    for (int i = 0; i < count; i++)
                    {
                        if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                        pos += vliSize; // gap
                        if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                        pos += vliSize; // range length
                    }
                    if (type == 0x03) // three ECN counts ignored
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            if (!ReadVarInt(pkt, pos, limit, out tmp, out vliSize)) return null;
                            pos += vliSize;
                        }
                    }
                    break;

                case 0x06: // crypto
                    int cryptoOffset, lengthSize;
                    if (!ReadVarInt(pkt, pos, limit, out cryptoOffset, out lengthSize)) return null;
                    pos += lengthSize;
                    
                    if (!ReadVarInt(pkt, pos, limit, out int cryptoLen, out lengthSize)) return null;
                    pos += lengthSize;
                    
                    if (pos + cryptoLen > pkt.Length) return null;

                    byte[] pay = new byte[cryptoLen];
                    Buffer.BlockCopy(pkt, pos, pay, 0, cryptoLen);
                    frags.Add(new KeyValuePair<long, byte[]>(cryptoOffset, pay));

                    pos += cryptoLen;
                    break;

                // Any frame type other than padding, ping, ack or crypto ends the parse with null,
                // because its length is unknown and the rest cannot be stepped over.
                default:
                    return null;
            }
        }

        if (frags.Count == 0)
        {
            return null;
        }

        // compile continuous blocks
        frags.Sort((KeyValuePair<long, byte[]> a, KeyValuePair<long, byte[]> b) => a.Key.CompareTo(b.Key));
        
        KeyValuePair<long, byte[]> first = frags[0];

        // The client_hello stream must begin at offset zero.
        if (first.Key != 0) 
            return null; // hello, starts at offset zero
        
        int totalLen = 0;
        long consumed = 0;
        foreach (KeyValuePair<long, byte[]> kty in frags)
        {
            if (kty.Key != consumed)
                return null;
            
            totalLen += kty.Value.Length;
            consumed += kty.Value.Length;            
        }
        
        byte[] dat = new byte[totalLen];
        int position = 0;
        foreach (KeyValuePair<long, byte[]> f in frags)
        {
            System.Buffer.BlockCopy(f.Value, 0, dat, position, f.Value.Length);
            position += f.Value.Length;
        }

        return dat;
    }

    /// <summary>
    /// Parse a TLS client_hello handshake message and extract the SNI host name. Returns null if absent or malformed.
    /// </summary>
    private static string ExtractSni(byte[] dat, int start, int len)
    {
        // Handshake frame format: type(1) + length(3) + message preamble.
        // Client hello preamble: version(2) + random(32) + session_id_length(1) + session_id + cipher_suites_length(2) + cipher_suites + compression_length(1) + compression + extensions_length(2)
        try
        {
            int end = start + len;
            int q = start + 1;
            
            // client_hello type (already checked)
            int helloLen = (dat[q] << 16) | (dat[q + 1] << 8) | dat[q + 2];
            q += 3;
            
            if (q + helloLen > end) return null;

            // version + random (32 bytes, ignored)
            q += 2 + 32;
            if (q + 1 > end) return null;

            // session id length
            int sessionLen = dat[q];
            q += 1 + sessionLen;
            if (q + 2 > end) return null;

            // cipher suites
            int cipherLen = (dat[q] << 8) | dat[q + 1];
            q += 2 + cipherLen;
            if (q + 1 > end) return null;

            // compression
            int compLen = dat[q];
            q += 1 + compLen;
            if (q + 2 > end) return null; // no extensions

            // extensions
            int extLen = (dat[q] << 8) | dat[q + 1];
            q += 2;
            int extEnd = q + extLen;
            // Clamping to end lets the extensions that are present be scanned even when the
            // declared length exceeds the buffer.
            if (extEnd > end) extEnd = end;
            while (q + 4 <= extEnd)
            {
                int et = (dat[q] << 8) | dat[q + 1];
                int el = (dat[q + 2] << 8) | dat[q + 3];
                int ext = q + 4;
                int nx = ext + el;

                if (nx > extEnd)
                    return null;

                // server_name
                if (et == 0)
                {
                    if (el < 5)
                        return null;

                    // server_name data is list length(2), name_type(1), name length(2), then the
                    // name. That needs at least 5 bytes and puts the name at p + 5. Only the first
                    // list entry is read.
                    int p = ext;

                    // name_type must be host_name (0)
                    if (dat[p + 2] != 0x00)
                        return null;

                    int nameLen = (dat[p + 3] << 8) | dat[p + 4];

                    if (5 + nameLen > el)
                        return null;

                    // Bytes outside ASCII decode as '?'.
                    return Encoding.ASCII.GetString(dat, p + 5, nameLen);
                }

                // skip over payload size of this extension...
                q = nx;
            }
        }
        catch
        {
            // A field that runs past the buffer raises IndexOutOfRangeException, which lands here
            // as "no SNI".
            return null;
        }

        return null;
    }

    /// <summary>
    /// Return the current UTC time in milliseconds since the Unix epoch.
    /// </summary>
    private static long NowMs()
    {
        // This is wall-clock time, so a system clock change shifts every entry's age.
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        return now;
    }

    // CLASSES

    private enum EntryState
    {
        Pending = 0,
        Allowed = 1,
        Blocked = 2
    }

    private sealed class CacheEntry
    {
        public EntryState State;
        public long LastSeenMs;
        public string Host;
    }

    /// <summary>
    /// Composite Cache Key of 5TUPLE, structure ensures both value-type equality and hashing.
    /// </summary>
    public struct ConnectionKey : IEquatable<ConnectionKey>
    {
        /// <summary>
        /// No protocol field is needed because only UDP packets reach the cache.
        /// </summary>
        public uint SourceAddress;
        public uint DestinationAddress;
        public ushort SourcePort;
        public ushort DestinationPort;

        public bool Equals(ConnectionKey other)
        {
            return SourceAddress == other.SourceAddress
                && DestinationAddress == other.DestinationAddress
                && SourcePort == other.SourcePort
                && DestinationPort == other.DestinationPort;
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionKey && Equals((ConnectionKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-add wrap instead of throwing when the hash
                // overflows.
                int hash = (int)SourceAddress;
                hash = hash * 31 + (int)DestinationAddress;
                hash = hash * 31 + SourcePort;
                hash = hash * 31 + DestinationPort;
                return hash;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

public class FilterTests
{
    private static byte[] Hex(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>An IPv4 packet (20-byte header) around a transport header and payload.</summary>
    private static byte[] Ipv4(byte protocol, byte[] destination, byte[] transport)
    {
        byte[] packet = new byte[20 + transport.Length];
        packet[0] = 0x45;
        packet[2] = (byte)(packet.Length >> 8);
        packet[3] = (byte)packet.Length;
        packet[8] = 64;
        packet[9] = protocol;
        new byte[] { 10, 0, 0, 2 }.CopyTo(packet, 12);
        destination.CopyTo(packet, 16);
        transport.CopyTo(packet, 20);
        return packet;
    }

    private static byte[] Udp(int sourcePort, int destinationPort, byte[] payload)
    {
        byte[] datagram = new byte[8 + payload.Length];
        datagram[0] = (byte)(sourcePort >> 8); datagram[1] = (byte)sourcePort;
        datagram[2] = (byte)(destinationPort >> 8); datagram[3] = (byte)destinationPort;
        datagram[4] = (byte)(datagram.Length >> 8); datagram[5] = (byte)datagram.Length;
        payload.CopyTo(datagram, 8);
        return datagram;
    }

    private static byte[] Tcp(int sourcePort, int destinationPort, byte[] payload)
    {
        byte[] segment = new byte[20 + payload.Length];
        segment[0] = (byte)(sourcePort >> 8); segment[1] = (byte)sourcePort;
        segment[2] = (byte)(destinationPort >> 8); segment[3] = (byte)destinationPort;
        segment[12] = 5 << 4;
        payload.CopyTo(segment, 20);
        return segment;
    }

    private static byte[] DnsQuery(string name, bool response = false)
    {
        List<byte> message = new List<byte> { 0x12, 0x34, (byte)(response ? 0x81 : 0x01), 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in name.Split('.'))
        {
            message.Add((byte)label.Length);
            message.AddRange(Encoding.ASCII.GetBytes(label));
        }
        message.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return Ipv4(17, new byte[] { 8, 8, 8, 8 }, Udp(5353, 53, message.ToArray()));
    }

    [Fact]
    public void DnsFilterMatchesQueriesByPatternIncludingAnEarlierCopyOfTheLastPiece()
    {
        DnsQueryFilter filter = new DnsQueryFilter(new[] { "*.com" });
        byte[] repeated = DnsQuery("x.com.y.com");
        byte[] other = DnsQuery("example.org");
        byte[] reply = DnsQuery("x.com", true);
        Assert.True(filter.MatchPacket(repeated, 0, repeated.Length));
        Assert.False(filter.MatchPacket(other, 0, other.Length));
        Assert.False(filter.MatchPacket(reply, 0, reply.Length));
        Assert.Equal(2, filter.GetReceivedCount());
        Assert.Equal(1, filter.GetMatchedCount());
    }

    /// <summary>A TLS record holding a ClientHello whose first extension is server_name.</summary>
    private static byte[] ClientHello(string host)
    {
        byte[] name = Encoding.ASCII.GetBytes(host);
        List<byte> sni = new List<byte> { 0, 0, 0, (byte)(name.Length + 5), 0, (byte)(name.Length + 3), 0, 0, (byte)name.Length };
        sni.AddRange(name);
        List<byte> body = new List<byte> { 3, 3 };
        body.AddRange(new byte[32]);
        body.AddRange(new byte[] { 0, 0, 2, 0x13, 0x01, 1, 0, 0, (byte)sni.Count });
        body.AddRange(sni);
        List<byte> handshake = new List<byte> { 1, 0, (byte)(body.Count >> 8), (byte)body.Count };
        handshake.AddRange(body);
        List<byte> record = new List<byte> { 22, 3, 1, (byte)(handshake.Count >> 8), (byte)handshake.Count };
        record.AddRange(handshake);
        return record.ToArray();
    }

    [Fact]
    public void TlsFilterBlocksAFlowByItsServerNameAndRemembersIt()
    {
        TlsSniFilter filter = new TlsSniFilter(new[] { "*.blocked.net" });
        byte[] blocked = Ipv4(6, new byte[] { 1, 2, 3, 4 }, Tcp(50000, 443, ClientHello("cdn.blocked.net")));
        byte[] sameFlow = Ipv4(6, new byte[] { 1, 2, 3, 4 }, Tcp(50000, 443, new byte[] { 23, 3, 3, 0, 1, 0 }));
        byte[] allowed = Ipv4(6, new byte[] { 5, 6, 7, 8 }, Tcp(50001, 443, ClientHello("example.org")));
        Assert.True(filter.TryInspectPacket(blocked, 0, blocked.Length));
        Assert.True(filter.TryInspectPacket(sameFlow, 0, sameFlow.Length));
        Assert.False(filter.TryInspectPacket(allowed, 0, allowed.Length));
        Assert.Equal(2, filter.GetHelloCount());
        Assert.Equal(1, filter.GetBlockedCount());
        Assert.Equal(2, filter.GetBlockHitCount());
        Assert.Equal(2, filter.GetFlowCount());
    }

    /// <summary>
    /// A QUIC v1 client Initial for destination connection id 8394c8f03e515708, protected with the
    /// client Initial keys RFC 9001 (appendix A.1) gives for it, carrying a ClientHello for host.
    /// </summary>
    private static byte[] QuicInitial(string host)
    {
        byte[] key = Hex("1f369613dd76d5467730efcbe3b1a22d");
        byte[] iv = Hex("fa044b2f42a3fd3b46fb255c");
        byte[] hp = Hex("9f50449e04a0e810283a1e9933adedd2");
        byte[] hello = ClientHello(host).Skip(5).ToArray();
        List<byte> frames = new List<byte> { 6, 0, (byte)(0x40 | (hello.Length >> 8)), (byte)hello.Length };
        frames.AddRange(hello);
        while (frames.Count < 1100) frames.Add(0);
        int payloadLength = frames.Count + 16;
        List<byte> header = new List<byte> { 0xc3, 0, 0, 0, 1, 8 };
        header.AddRange(Hex("8394c8f03e515708"));
        header.AddRange(new byte[] { 0, 0, (byte)(0x40 | ((payloadLength + 4) >> 8)), (byte)(payloadLength + 4), 0, 0, 0, 2 });
        byte[] nonce = (byte[])iv.Clone();
        nonce[11] ^= 2;
        GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, header.ToArray()));
        byte[] sealedPayload = new byte[payloadLength];
        int written = gcm.ProcessBytes(frames.ToArray(), 0, frames.Count, sealedPayload, 0);
        gcm.DoFinal(sealedPayload, written);
        byte[] packet = header.Concat(sealedPayload).ToArray();
        int pnOffset = header.Count - 4;
        byte[] mask = new byte[16];
        AesEngine aes = new AesEngine();
        aes.Init(true, new KeyParameter(hp));
        aes.ProcessBlock(packet, pnOffset + 4, mask, 0);
        packet[0] ^= (byte)(mask[0] & 0x0f);
        for (int i = 0; i < 4; i++) packet[pnOffset + i] ^= mask[1 + i];
        return Ipv4(17, new byte[] { 1, 2, 3, 4 }, Udp(50002, 443, packet));
    }

    [Fact]
    public void QuicFilterTakesAVersionOneInitialAndStopsAtItsHiddenKeyLabels()
    {
        QuicInitialFilter filter = new QuicInitialFilter(new[] { "*.blocked.net" });
        byte[] initial = QuicInitial("cdn.blocked.net");
        byte[] shortHeader = Ipv4(17, new byte[] { 1, 2, 3, 4 }, Udp(50003, 443, new byte[40]));
        Assert.False(filter.TryProcessInitialPacket(shortHeader, 0, shortHeader.Length));
        Assert.Equal(1, filter.GetBadVersionCount());
        // The key labels the filter expands are hidden strings, so its keys are not RFC 9001's
        // and the Initial fails to open: a crypto error, and (like the short header) a failed
        // decrypt, not a match.
        Assert.False(filter.TryProcessInitialPacket(initial, 0, initial.Length));
        Assert.Equal(0, filter.GetMatchedCount());
        Assert.Equal(1, filter.GetCryptoErrorCount());
        Assert.Equal(2, filter.GetDecryptFailureCount());
    }

    [Fact]
    public void ClassifierDropsMulticastAndBlockedPortsByTheirOwnSettingsAndSortsBySize()
    {
        byte[] multicast = Ipv4(17, new byte[] { 224, 0, 0, 251 }, Udp(5353, 5353, new byte[20]));
        byte[] smtp = Ipv4(6, new byte[] { 1, 2, 3, 4 }, Tcp(50000, 25, new byte[20]));
        byte[] tiny = Ipv4(17, new byte[] { 1, 2, 3, 4 }, Udp(50000, 443, new byte[100]));
        byte[] burst = Ipv4(17, new byte[] { 1, 2, 3, 4 }, Udp(50000, 443, new byte[1000]));
        byte[] large = Ipv4(17, new byte[] { 1, 2, 3, 4 }, Udp(50000, 443, new byte[4000]));
        PacketClassifier classifier = new PacketClassifier();
        Assert.Equal(PacketVerdict.Drop, classifier.ClassifyPacket(multicast, 0, multicast.Length));
        Assert.Equal(PacketVerdict.Drop, classifier.ClassifyPacket(smtp, 0, smtp.Length));
        Assert.Equal(PacketVerdict.Tiny, classifier.ClassifyPacket(tiny, 0, tiny.Length));
        Assert.Equal(PacketVerdict.Burst, classifier.ClassifyPacket(burst, 0, burst.Length));
        Assert.Equal(PacketVerdict.Normal, classifier.ClassifyPacket(large, 0, large.Length));

        TunnelSettings keepPrivate = new TunnelSettings();
        keepPrivate.SetKeepAlive(false);
        Assert.Equal(PacketVerdict.Tiny, new PacketClassifier(keepPrivate).ClassifyPacket(multicast, 0, multicast.Length));
        Assert.Equal(PacketVerdict.Drop, new PacketClassifier(keepPrivate).ClassifyPacket(smtp, 0, smtp.Length));
        TunnelSettings keepPorts = new TunnelSettings();
        keepPorts.SetAllowLocalTraffic(false);
        Assert.Equal(PacketVerdict.Tiny, new PacketClassifier(keepPorts).ClassifyPacket(smtp, 0, smtp.Length));
        Assert.Equal(PacketVerdict.Drop, new PacketClassifier(keepPorts).ClassifyPacket(multicast, 0, multicast.Length));
    }
}

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class TunnelTests
{
    /// <summary>The far end of the UDP tunnel, run by the test: welcomes one client and echoes its packets.</summary>
    private sealed class TunnelServer : IDisposable
    {
        public readonly UdpClient Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly BlockingCollection<byte> Seen = new BlockingCollection<byte>();
        private readonly byte[] presharedKey;
        private byte[] secret;

        public TunnelServer(byte[] presharedKey)
        {
            this.presharedKey = presharedKey;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public IPEndPoint EndPoint
        {
            get { return (IPEndPoint)Socket.Client.LocalEndPoint; }
        }

        private static byte[] Tag(byte[] key, byte[] data, int length)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data, 0, length).Take(16).ToArray();
            }
        }

        private static byte[] Nonce(byte[] datagram, uint sequence, bool fromServer)
        {
            byte[] nonce = new byte[12];
            Array.Copy(datagram, 1, nonce, 0, 8);
            FrameCodec.WriteUInt32(nonce, 8, sequence);
            if (fromServer) nonce[0] ^= 0x80;
            return nonce;
        }

        private void Reply(byte[] datagram, byte type, byte[] body, byte[] key, IPEndPoint to)
        {
            byte[] reply = new byte[9 + body.Length + 16];
            reply[0] = type;
            Array.Copy(datagram, 1, reply, 1, 8);
            body.CopyTo(reply, 9);
            Tag(key, reply, reply.Length - 16).CopyTo(reply, reply.Length - 16);
            Socket.Send(reply, reply.Length, to);
        }

        private void Serve()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] datagram = Socket.Receive(ref from);
                    byte[] key = datagram[0] == 1 ? presharedKey : secret;
                    if (key == null || !Tag(key, datagram, datagram.Length - 16).SequenceEqual(datagram.Skip(datagram.Length - 16))) continue;
                    Seen.Add(datagram[0]);
                    if (datagram[0] == 1)
                    {
                        KeyGenerator keys = KeyGenerator.Generate();
                        byte[] shared = keys.Agree(datagram.Skip(9).Take(32).ToArray());
                        using (SHA256 sha = SHA256.Create())
                        {
                            secret = sha.ComputeHash(shared.Concat(presharedKey).ToArray()).Take(16).ToArray();
                        }
                        byte[] body = keys.GetPublicKey().Concat(new byte[] { 10, 9, 0, 2, 10, 9, 0, 1, 0, 0, 0, 0, 0, 1, 0x05, 0x78 }).ToArray();
                        Reply(datagram, 2, body, presharedKey, from);
                    }
                    else if (datagram[0] == 3)
                    {
                        uint sequence = FrameCodec.ReadUInt32(datagram, 9);
                        byte[] packet = datagram.Skip(13).Take(datagram.Length - 13 - 16).ToArray();
                        PayloadCipher.ApplyKeystream(secret, Nonce(datagram, sequence, false), packet, 0, packet.Length);
                        byte[] body = new byte[4 + packet.Length];
                        FrameCodec.WriteUInt32(body, 0, 1);
                        packet.CopyTo(body, 4);
                        PayloadCipher.ApplyKeystream(secret, Nonce(datagram, 1, true), body, 4, packet.Length);
                        Reply(datagram, 3, body, secret, from);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Saw(byte type)
        {
            byte seen;
            while (Seen.TryTake(out seen, TimeSpan.FromSeconds(10)))
            {
                if (seen == type) return true;
            }
            return false;
        }

        public void Dispose()
        {
            Socket.Close();
        }
    }

    private static byte[] PresharedKey()
    {
        return Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    }

    [Fact]
    public void TunnelConnectionHandshakesCarriesPacketsBothWaysAndSaysGoodbye()
    {
        using (TunnelServer server = new TunnelServer(PresharedKey()))
        using (UdpConnection connection = new UdpConnection(server.EndPoint, 77UL, PresharedKey(), KeyGenerator.Generate(), null, 0, null, 0, 300))
        {
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            connection.AddDataReceivedHandler((data, offset, length) => received.Add(data.Skip(offset).Take(length).ToArray()));
            Assert.True(connection.ConnectAsync(TimeSpan.FromMilliseconds(100), 3, CancellationToken.None).GetAwaiter().GetResult());
            PeerSession session = connection.GetSession();
            Assert.Equal(ConnectionState4.Connected, session.GetPhase());
            Assert.Equal(IPAddress.Parse("10.9.0.2"), session.GetLocalAddress());
            Assert.Equal(IPAddress.Parse("10.9.0.1"), session.GetRemoteAddress());
            Assert.Equal(1400, session.GetPort());
            byte[] packet = Enumerable.Range(0, 60).Select(i => (byte)(0x45 + i)).ToArray();
            connection.SendAsync(packet, 0, packet.Length).GetAwaiter().GetResult();
            Assert.True(received.TryTake(out byte[] echoed, TimeSpan.FromSeconds(10)));
            Assert.Equal(packet, echoed);
            connection.DisconnectAsync().GetAwaiter().GetResult();
            Assert.True(server.Saw(5));
            Assert.Equal(ConnectionState4.Disconnected, session.GetPhase());
        }
    }

    [Fact]
    public void TunnelManagerConnectsToTheServerAndStopsAtTheWintunAdapter()
    {
        using (TunnelServer server = new TunnelServer(PresharedKey()))
        {
            TunnelManager.ServerConfig config = new TunnelManager.ServerConfig();
            config.SetEndpoint("127.0.0.1:" + server.EndPoint.Port);
            TunnelManager.AuthInfo auth = new TunnelManager.AuthInfo();
            auth.SetClientId(78UL);
            auth.SetKey(PresharedKey());
            // wintun.dll is the adapter driver's library and is not here, so Connect cleans up
            // after the handshake and reports failure.
            Assert.False(TunnelManager.Connect(config, auth, new TunnelManager.TunnelOptions()));
            Assert.True(server.Saw(1));
            Assert.True(server.Saw(5));
            Assert.False(TunnelManager.IsConnected());
        }
    }
}

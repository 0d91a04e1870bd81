using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class RoomTests
{
    [Fact]
    public void SelfTestPassesTheSipHashVectorsAndStopsAtItsHiddenExpectedFrames()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The expected frame bytes and the test MAC are hidden strings; reading the MAC's
            // placeholder as hex ends the run.
            Assert.Throws<FormatException>(() => SelfTest.Run());
        }
        finally
        {
            Console.SetOut(console);
        }
        string[] results = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith(StringDecoder2.ResolveString(1902082322)) || line.StartsWith(StringDecoder2.ResolveString(1902082338))).ToArray();
        Assert.True(results.Length >= 3);
        Assert.All(results.Take(3), line => Assert.StartsWith(StringDecoder2.ResolveString(1902082322), line));
    }

    [Fact]
    public void FramesCarryTheirHeaderAndFailVerificationWhenTampered()
    {
        byte[] key = FrameCodec.HashToId("room secret", 1001UL);
        byte[] mac = { 2, 0, 0, 0, 0, 7 };
        byte[] session = FrameCodec.BuildSessionFrame(key, 1u, 1001UL, 1700000000000UL, 0xDEADBEEFu, 42UL, 777UL, mac);
        Assert.Equal(55, session.Length);
        FrameCodec.PacketHeader header = FrameCodec.ParseHeader(session);
        Assert.Equal(new[] { 1, 0, 1, 0 }, new int[] { header.Version, header.Type, header.Flags, header.Length });
        Assert.Equal(1u, header.Sequence);
        byte[] data = FrameCodec.BuildDataFrame(key, 4660, 5u, new byte[] { 1, 2, 3 }, 3);
        Assert.Equal(16, FrameCodec.ParseHeader(data).Flags);
        Assert.Equal(4660, FrameCodec.ParseHeader(data).SessionId);
        Assert.True(FrameCodec.VerifyFrame(key, session, session.Length));
        Assert.True(FrameCodec.VerifyFrame(key, data, data.Length));
        foreach (int position in new[] { data.Length - 1, 8, 4 })
        {
            byte[] bad = (byte[])data.Clone();
            bad[position] ^= 1;
            Assert.False(FrameCodec.VerifyFrame(key, bad, bad.Length));
        }
        Assert.False(FrameCodec.VerifyFrame(FrameCodec.HashToId("room secret", 9999UL), data, data.Length));

        byte[] reply = FrameCodec.BuildConnectFrame(key, 42, 1u, 0xDEADBEEFu, 1700000001234UL, new byte[] { 100, 64, 0, 1 }, mac, 24, 1374);
        FrameCodec.ParsedPacket setup = FrameCodec.ParseDetailedPacket(reply);
        Assert.Equal(42, setup.SourceId);
        Assert.Equal(0xDEADBEEFu, setup.Sequence);
        Assert.Equal(new byte[] { 100, 64, 0, 1 }, setup.Ipv4);
        Assert.Equal(mac, setup.MacAddress);
        Assert.Equal(new object[] { (byte)24, (ushort)1374 }, new object[] { setup.Channel, setup.Port });
        Assert.Equal(4, FrameCodec.BuildHeartbeatFrame(key, 42, 10u)[12]);
        Assert.Equal(3, FrameCodec.BuildProbeFrame(key, 42, 11u)[12]);
        Assert.Throws<ArgumentException>(() => FrameCodec.BuildDataFrame(key, 1, 1u, new byte[1389], 1389));
        Assert.Equal(1400, FrameCodec.BuildDataFrame(key, 1, 1u, new byte[1388], 1388).Length);

        byte[] sealedFrame = PayloadCipher.Seal(Enumerable.Repeat((byte)7, 600).ToArray(), 600, key, 4660, 5u, out int sealedLength);
        Assert.True(sealedLength < 600);
        Assert.True(PayloadCipher.Open(sealedFrame, 0, sealedLength, key, 4660, 5u, out byte[] opened, out int openedLength));
        Assert.Equal(Enumerable.Repeat((byte)7, 600).ToArray(), opened.Take(openedLength).ToArray());
    }

    /// <summary>One end of a room link: a hub whose peer frames travel over its own loopback socket, as UdpSession wires it.</summary>
    private sealed class End : IDisposable
    {
        public readonly FileTransferHub Hub = new FileTransferHub();
        public readonly UdpClient Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly Thread receiver;
        private readonly IdCounter sequence = new IdCounter();

        public End(byte[] key, ushort sessionId)
        {
            Hub.EncryptionKey = key;
            Hub.SessionId = sessionId;
            Hub.SendHandler = (body, target) => { byte[] frame = FrameCodec.BuildRawFrame(key, sessionId, sequence.Next(), body); Socket.Send(frame, frame.Length, target); };
            receiver = new Thread(() =>
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    while (true)
                    {
                        byte[] frame = Socket.Receive(ref from);
                        if (FrameCodec.VerifyFrame(key, frame, frame.Length)) Hub.Receive(frame, frame.Length, from);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            receiver.Start();
            Hub.Start2();
        }

        public IPEndPoint EndPoint
        {
            get { return (IPEndPoint)Socket.Client.LocalEndPoint; }
        }

        public void Dispose()
        {
            Hub.Stop();
            Socket.Close();
        }
    }

    [Fact]
    public void FileSentBetweenTwoHubsArrivesWholeAndADeclinedOfferIsReported()
    {
        string dir = Path.Combine(Path.GetTempPath(), "room-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        byte[] key = FrameCodec.HashToBytes16("room secret");
        using (End sender = new End(key, 1))
        using (End receiver = new End(key, 2))
        {
            try
            {
                byte[] content = new byte[5000];
                new Random(7).NextBytes(content);
                string source = Path.Combine(dir, "photo.bin");
                File.WriteAllBytes(source, content);
                string saveDir = Path.Combine(dir, "received");
                string answer = "seen";
                receiver.Hub.AddIncomingHandler(info =>
                {
                    // As the tab does: the offer is marked seen while the user is asked.
                    if (answer != "direct") receiver.Hub.AbortIncoming(info.Id);
                    if (answer == "decline") receiver.Hub.ExpireIncoming(info.Id);
                    else receiver.Hub.AcceptIncoming(info.Id, answer == "unsavable" ? source : saveDir);
                });
                BlockingCollection<ConnectionState3> senderStates = new BlockingCollection<ConnectionState3>();
                sender.Hub.AddStatusHandler(info => senderStates.Add(info.State));

                ConnectionInfo job = sender.Hub.SendFiles("sender", receiver.EndPoint, new[] { source });
                Assert.True(WaitFor(senderStates, ConnectionState3.Completed));
                string saved = Path.Combine(saveDir, "photo.bin");
                for (int i = 0; i < 50 && !(File.Exists(saved) && new FileInfo(saved).Length == content.Length); i++) Thread.Sleep(100);
                Assert.Equal(content, File.ReadAllBytes(saved));

                // Accepted without Seen first, the offer still goes through.
                answer = "direct";
                sender.Hub.SendFiles("sender", receiver.EndPoint, new[] { source });
                Assert.True(WaitFor(senderStates, ConnectionState3.Completed));

                answer = "decline";
                sender.Hub.SendFiles("sender", receiver.EndPoint, new[] { source });
                Assert.True(WaitFor(senderStates, ConnectionState3.Declined));

                // A save folder that can't be made ends the sender's job instead of leaving it
                // sending.
                answer = "unsavable";
                sender.Hub.SendFiles("sender", receiver.EndPoint, new[] { source });
                Assert.True(WaitFor(senderStates, ConnectionState3.Cancelled));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    private static bool WaitFor(BlockingCollection<ConnectionState3> states, ConnectionState3 wanted)
    {
        ConnectionState3 state;
        while (states.TryTake(out state, TimeSpan.FromSeconds(30)))
        {
            if (state == wanted) return true;
        }
        return false;
    }
}

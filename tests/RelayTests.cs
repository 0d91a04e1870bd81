using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalraVia.Model;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

// Mono opens every socket with SO_REUSEADDR, so two loopback sockets bound to port 0 at once can
// share a port and take each other's datagrams; the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RelayTests
{
    private static int FreeUdpPort()
    {
        using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }
    }

    /// <summary>AES-256-CFB as any relay server does it: EVP_BytesToKey(MD5) key, IV in front.</summary>
    private static byte[] Relay(bool encrypt, string password, byte[] data)
    {
        byte[] key = new byte[32];
        byte[] previous = new byte[0];
        using (MD5 md5 = MD5.Create())
        {
            for (int offset = 0; offset < 32; offset += 16)
            {
                previous = md5.ComputeHash(previous.Concat(Encoding.UTF8.GetBytes(password)).ToArray());
                Array.Copy(previous, 0, key, offset, 16);
            }
        }
        byte[] iv = encrypt ? Guid.NewGuid().ToByteArray() : data.Take(16).ToArray();
        IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CFB/NoPadding");
        cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
        byte[] result = cipher.DoFinal(data, encrypt ? 0 : 16, data.Length - (encrypt ? 0 : 16));
        return encrypt ? iv.Concat(result).ToArray() : result;
    }

    [Fact]
    public void UdpDatagramIsRelayedEncryptedAndTheReplyComesBackDecrypted()
    {
        using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            Configuration configuration = new Configuration { localPort = FreeUdpPort() };
            configuration.configs.Add(new Server { server = "127.0.0.1", server_port = ((IPEndPoint)peer.Client.LocalEndPoint).Port, method = "aes-256-cfb", password = "secret" });
            AppContext context = new AppContext(configuration, new StatisticsStrategyConfiguration());
            LocalListener listener = new LocalListener(configuration, new List<LocalListener.HandlerBase> { new UdpRelayHandler(context) });
            listener.Start();
            try
            {
                byte[] request = new byte[] { 0, 0, 0, 1, 127, 0, 0, 1, 0, 53 }.Concat(Encoding.ASCII.GetBytes("query")).ToArray();
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, configuration.localPort));
                peer.Client.ReceiveTimeout = 5000;
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] relayed = peer.Receive(ref from);
                Assert.Equal(request.Skip(3).ToArray(), Relay(false, "secret", relayed));
                byte[] answer = new byte[] { 1, 127, 0, 0, 1, 0, 53 }.Concat(Encoding.ASCII.GetBytes("answer")).ToArray();
                byte[] sealedAnswer = Relay(true, "secret", answer);
                peer.Send(sealedAnswer, sealedAnswer.Length, from);
                client.Client.ReceiveTimeout = 5000;
                byte[] reply = client.Receive(ref from);
                Assert.Equal(new byte[] { 0, 0, 0 }.Concat(answer).ToArray(), reply);
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    [Fact]
    public void HttpProxySocketReachesTheProxyAndEndsAtItsHiddenStatusPattern()
    {
        TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        try
        {
            string received = null;
            Task served = Task.Run(() =>
            {
                using (TcpClient connection = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    byte[] buffer = new byte[1024];
                    int length = stream.Read(buffer, 0, buffer.Length);
                    received = Encoding.UTF8.GetString(buffer, 0, length);
                    byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 Connection established" + StringDecoder2.ResolveString(1901978042) + StringDecoder2.ResolveString(1901978042));
                    stream.Write(answer, 0, answer.Length);
                }
            });
            HttpProxySocket socket = new HttpProxySocket();
            ManualResetEventSlim connected = new ManualResetEventSlim();
            socket.BeginConnect(proxy.LocalEndpoint, result => connected.Set(), null);
            Assert.True(connected.Wait(5000));
            Exception bindError = null;
            ManualResetEventSlim bound = new ManualResetEventSlim();
            socket.BeginBind(new DnsEndPoint("example.org", 443), result =>
            {
                try
                {
                    socket.EndBind(result);
                }
                catch (Exception ex)
                {
                    bindError = ex;
                }
                bound.Set();
            }, null);
            Assert.True(bound.Wait(5000));
            Assert.True(served.Wait(5000));
            // The request and the status-line pattern are hidden strings: the request arrives as its
            // placeholder, and no status line can match the pattern's placeholder.
            Assert.Equal(StringDecoder2.ResolveString(1901896652), received);
            Assert.NotNull(bindError);
            socket.Close();
        }
        finally
        {
            proxy.Stop();
        }
    }

    [Fact]
    public void FastestServerPickerTakesTheServerWithTheBetterRecords()
    {
        Server slow = new Server { server = "127.0.0.11", server_port = 1 };
        Server fast = new Server { server = "127.0.0.12", server_port = 2 };
        Configuration configuration = new Configuration();
        configuration.configs.Add(slow);
        configuration.configs.Add(fast);
        AppContext context = new AppContext(configuration, new StatisticsStrategyConfiguration());
        Dictionary<string, List<StatisticsRecord>> records = ServerLatencyMonitor.GetInstance().Records();
        using (FastestServerPicker picker = new FastestServerPicker(context))
        {
            foreach (bool fastWins in new[] { true, false })
            {
                records[slow.GetUniqueKey()] = new List<StatisticsRecord> { new StatisticsRecord { AverageResponse = fastWins ? 200 : 20 } };
                records[fast.GetUniqueKey()] = new List<StatisticsRecord> { new StatisticsRecord { AverageResponse = fastWins ? 40 : 90 } };
                picker.Refresh();
                Server expected = fastWins ? fast : slow;
                for (int i = 0; i < 50 && picker.Connect(SelectionMode2.Random, null, null) != expected; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Same(expected, picker.Connect(SelectionMode2.Random, null, null));
            }
        }
        records.Remove(slow.GetUniqueKey());
        records.Remove(fast.GetUniqueKey());
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The client side of the UDP tunnel. Every datagram is [type][client id, 8][body][tag, 16]; the
/// tag is HMAC-SHA256 over the rest, under the pre-shared 32-byte key for the handshake and under
/// the session key after it. Types: 1 hello (the client's X25519 key), 2 welcome (the server's
/// X25519 key, then local, remote and relay IPv4 addresses, flags and port), 3 data (sequence, then
/// the IPv4 packet in AES-CTR under the session key, the nonce being client id and sequence with the
/// top bit set from the server), 4 heartbeat (sequence; echoed), 5 goodbye. The session key is the
/// first 16 bytes of SHA-256 of the X25519 secret and the pre-shared key (PeerSession keeps no
/// more), so data is AES-128 and the session's HMAC key is those 16 bytes. Servers that don't
/// answer are tried in turn: the server, then the relays by their groups.
/// </summary>
public sealed class UdpConnection : IDisposable
{
    private const byte Hello = 1;
    private const byte Welcome = 2;
    private const byte Data = 3;
    private const byte Heartbeat = 4;
    private const byte Goodbye = 5;
    private const int TagSize = 16;

    private readonly IPEndPoint[] endpoints;
    private readonly ulong clientId;
    private readonly byte[] presharedKey;
    private readonly KeyGenerator keys;
    private readonly int replyTimeoutMs;
    private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private PeerSession session;
    private IPEndPoint peer;
    private CancellationTokenSource receiving;
    private Action<Exception> errorHandlers;
    private Action disconnectedHandlers;
    private Action<byte[], int, int> dataHandlers;

    public UdpConnection(IPEndPoint server, ulong clientId, byte[] key, KeyGenerator keys, IPEndPoint primaryRelay, byte primaryGroup, IPEndPoint secondaryRelay, byte secondaryGroup, int replyTimeoutMs)
    {
        IPEndPoint[] relays = primaryGroup <= secondaryGroup ? new[] { primaryRelay, secondaryRelay } : new[] { secondaryRelay, primaryRelay };
        endpoints = new[] { server, relays[0], relays[1] };
        this.clientId = clientId;
        presharedKey = key;
        this.keys = keys;
        this.replyTimeoutMs = replyTimeoutMs;
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
    }

    public void AddErrorHandler(Action<Exception> handler) { errorHandlers += handler; }

    public void AddDisconnectedHandler(Action handler) { disconnectedHandlers += handler; }

    public void AddDataReceivedHandler(Action<byte[], int, int> handler) { dataHandlers += handler; }

    public PeerSession GetSession()
    {
        return session;
    }

    /// <summary>
    /// Says hello to each endpoint in turn, attempts times each with the delay between rounds,
    /// until one welcomes this client; then the session is Connected and receiving starts.
    /// </summary>
    public async Task<bool> ConnectAsync(TimeSpan delay, int attempts, CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            foreach (IPEndPoint endpoint in endpoints)
            {
                if (endpoint == null) continue;
                cancellationToken.ThrowIfCancellationRequested();
                socket.SendTo(Seal(Hello, keys.GetPublicKey(), presharedKey), endpoint);
                byte[] welcome = await ReceiveAsync(replyTimeoutMs, endpoint).ConfigureAwait(false);
                if (welcome != null && Open(welcome, welcome.Length, presharedKey) && welcome[0] == Welcome && welcome.Length >= 9 + 48 + TagSize)
                {
                    Start(welcome, endpoint);
                    return true;
                }
            }
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    private void Start(byte[] welcome, IPEndPoint endpoint)
    {
        byte[] serverKey = new byte[32];
        Buffer.BlockCopy(welcome, 9, serverKey, 0, 32);
        byte[] shared = keys.Agree(serverKey);
        byte[] secret;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] material = new byte[64];
            Buffer.BlockCopy(shared, 0, material, 0, 32);
            Buffer.BlockCopy(presharedKey, 0, material, 32, 32);
            secret = sha.ComputeHash(material);
        }
        session = new PeerSession(clientId, secret);
        session.SetLocalAddress(new IPAddress(Slice(welcome, 41, 4)));
        session.SetRemoteAddress(new IPAddress(Slice(welcome, 45, 4)));
        session.SetRelayAddress(new IPAddress(Slice(welcome, 49, 4)));
        session.SetFlags(FrameCodec.ReadUInt16(welcome, 53));
        session.SetPort(FrameCodec.ReadUInt16(welcome, 55));
        session.SetLastActivity(NtpClock.GetUptimeMilliseconds());
        session.SetPhase(ConnectionState4.Connected);
        peer = endpoint;
        receiving = new CancellationTokenSource();
        Task.Run(() => ReceiveLoop(receiving.Token));
    }

    /// <summary>Sends one IPv4 packet through the tunnel.</summary>
    public Task SendAsync(byte[] buffer, int offset, int length)
    {
        uint sequence = session.NextSequence();
        byte[] body = new byte[4 + length];
        FrameCodec.WriteUInt32(body, 0, sequence);
        Buffer.BlockCopy(buffer, offset, body, 4, length);
        PayloadCipher.ApplyKeystream(session.GetSecret(), Nonce(sequence, false), body, 4, length);
        socket.SendTo(Seal(Data, body, session.GetSecret()), peer);
        return Task.CompletedTask;
    }

    public Task SendHeartbeatAsync()
    {
        byte[] body = new byte[4];
        FrameCodec.WriteUInt32(body, 0, session.NextSequence());
        socket.SendTo(Seal(Heartbeat, body, session.GetSecret()), peer);
        return Task.CompletedTask;
    }

    /// <summary>Says goodbye and stops receiving.</summary>
    public Task DisconnectAsync()
    {
        if (session != null && session.GetPhase() == ConnectionState4.Connected)
        {
            try { socket.SendTo(Seal(Goodbye, new byte[0], session.GetSecret()), peer); } catch (SocketException) { }
            session.SetPhase(ConnectionState4.Disconnected);
        }
        receiving?.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        receiving?.Cancel();
        socket.Close();
    }

    private void ReceiveLoop(CancellationToken token)
    {
        byte[] buffer = new byte[65600];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (!token.IsCancellationRequested)
        {
            int length;
            try
            {
                length = socket.ReceiveFrom(buffer, ref from);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                if (token.IsCancellationRequested) return;
                errorHandlers?.Invoke(ex);
                continue;
            }
            if (!from.Equals(peer) || !Open(buffer, length, session.GetSecret())) continue;
            session.SetLastActivity(NtpClock.GetUptimeMilliseconds());
            int bodyLength = length - 9 - TagSize;
            if (buffer[0] == Data && bodyLength >= 4)
            {
                uint sequence = FrameCodec.ReadUInt32(buffer, 9);
                PayloadCipher.ApplyKeystream(session.GetSecret(), Nonce(sequence, true), buffer, 13, bodyLength - 4);
                dataHandlers?.Invoke(buffer, 13, bodyLength - 4);
            }
            else if (buffer[0] == Goodbye)
            {
                session.SetPhase(ConnectionState4.Disconnected);
                disconnectedHandlers?.Invoke();
                return;
            }
        }
    }

    private Task<byte[]> ReceiveAsync(int timeoutMs, IPEndPoint expected)
    {
        return Task.Run(() =>
        {
            byte[] buffer = new byte[2048];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            socket.ReceiveTimeout = timeoutMs;
            try
            {
                int length = socket.ReceiveFrom(buffer, ref from);
                return from.Equals(expected) ? Slice(buffer, 0, length) : null;
            }
            catch (SocketException)
            {
                return null;
            }
            finally
            {
                socket.ReceiveTimeout = 0;
            }
        });
    }

    private byte[] Seal(byte type, byte[] body, byte[] key)
    {
        byte[] datagram = new byte[9 + body.Length + TagSize];
        datagram[0] = type;
        FrameCodec.WriteUInt64(datagram, 1, clientId);
        Buffer.BlockCopy(body, 0, datagram, 9, body.Length);
        Buffer.BlockCopy(Tag(key, datagram, datagram.Length - TagSize), 0, datagram, datagram.Length - TagSize, TagSize);
        return datagram;
    }

    /// <summary>True when the datagram is long enough, names this client and carries a good tag.</summary>
    private bool Open(byte[] datagram, int length, byte[] key)
    {
        if (length < 9 + TagSize || FrameCodec.ReadUInt64(datagram, 1) != clientId) return false;
        byte[] tag = Tag(key, datagram, length - TagSize);
        int difference = 0;
        for (int i = 0; i < TagSize; i++) difference |= tag[i] ^ datagram[length - TagSize + i];
        return difference == 0;
    }

    private static byte[] Tag(byte[] key, byte[] data, int length)
    {
        using (HMACSHA256 hmac = new HMACSHA256(key))
        {
            return Slice(hmac.ComputeHash(data, 0, length), 0, TagSize);
        }
    }

    /// <summary>Client id and sequence; the top bit marks the server's direction, so the two never share a keystream.</summary>
    private byte[] Nonce(uint sequence, bool fromServer)
    {
        byte[] nonce = new byte[12];
        FrameCodec.WriteUInt64(nonce, 0, clientId);
        FrameCodec.WriteUInt32(nonce, 8, sequence);
        if (fromServer) nonce[0] ^= 0x80;
        return nonce;
    }

    private static byte[] Slice(byte[] data, int offset, int length)
    {
        byte[] result = new byte[length];
        Buffer.BlockCopy(data, offset, result, 0, length);
        return result;
    }
}

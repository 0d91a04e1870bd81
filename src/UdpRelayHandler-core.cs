/*
 * Relays UDP datagrams from local clients to a remote server and back, one session per client
 * endpoint. TryHandle claims UDP traffic, looks up or creates a UdpRelaySession for the sender
 * with a server chosen by AppContext.Connect, forwards the datagram, and starts the receive loop
 * when the session is new. Each session drops three leading bytes, encrypts the rest with the
 * server's method and password and sends it on; replies are decrypted and returned to the client
 * after three zero bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using JalraVia.Model;

internal sealed partial class UdpRelayHandler : LocalListener.HandlerBase
{
    private AppContext context;
    public long ReceivedBytes;
    public long SentBytes;

    public UdpRelayHandler(AppContext appContext)
    {
        // Sessions are keyed by client endpoint in an LruCache created with 512 as its argument.
        sessions = new LruCache<IPEndPoint, UdpRelaySession>(512);
        context = appContext;
    }

    public override bool TryHandle(byte[] buffer, int length, Socket socket, object state)
    {
        if (socket.ProtocolType != ProtocolType.Udp)
        {
            return false;
        }
        // Fewer than four bytes is refused, which also keeps the three-byte strip in
        // ForwardToServer from producing a negative length.
        if (length < 4)
        {
            return false;
        }
        IPEndPoint clientEndPoint = (IPEndPoint)((LocalListener.ReceiveState)state).RemoteEndPoint;
        UdpRelaySession session = sessions.Get(clientEndPoint);
        bool isNewSession = session == null;
        if (isNewSession)
        {
            // A new session picks its server once through context.Connect; later datagrams from
            // the same endpoint reuse it.
            session = new UdpRelaySession(socket, context.Connect(SelectionMode2.Udp, clientEndPoint, null), clientEndPoint);
            sessions.Put(clientEndPoint, session);
        }
        session.ForwardToServer(buffer, length);
        // The receive loop starts after the first send because SendTo binds the unbound socket to
        // a local port, which BeginReceiveFrom needs; starting it only for new sessions keeps one
        // loop per session.
        if (isNewSession)
        {
            session.StartReceive();
        }
        return true;
    }

    public sealed class UdpRelaySession
    {
        private readonly Socket listenerSocket;
        private readonly Socket remoteSocket;
        private readonly Server server;
        private readonly IPEndPoint clientEndPoint;
        private readonly IPEndPoint remoteEndPoint;
        private readonly byte[] receiveBuffer = new byte[65536];

        public UdpRelaySession(Socket listener, Server target, IPEndPoint client)
        {
            try
            {
                listenerSocket = listener;
                server = target;
                clientEndPoint = client;
                // A literal IP is used directly, otherwise the first DNS address is taken; any
                // failure logs a message and falls back to loopback port 0 so the session is still
                // built.
                if (!IPAddress.TryParse(target.server, out IPAddress address))
                {
                    address = Dns.GetHostEntry(target.server).AddressList[0];
                }
                remoteEndPoint = new IPEndPoint(address, target.server_port);
                remoteSocket = new Socket(remoteEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringDecoder2.ResolveString(1901977604) + ex.Message);
                remoteEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
                remoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
        }

        public void ForwardToServer(byte[] buffer, int length)
        {
            // A new cipher is created for each datagram.
            IBlockCipher cipher = CipherFactory.CreateCipher(server.method, server.password);
            // The first three bytes are dropped; a 50-byte datagram becomes a 47-byte payload.
            byte[] payload = new byte[length - 3];
            Array.Copy(buffer, 3, payload, 0, length - 3);
            byte[] encrypted = new byte[65536];
            int encryptedLength;
            cipher.EncryptFinal(payload, length - 3, encrypted, out encryptedLength);
            remoteSocket?.SendTo(encrypted, encryptedLength, SocketFlags.None, remoteEndPoint);
        }

        public void StartReceive()
        {
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            remoteSocket?.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref sender, OnReceived, null);
        }

        public void OnReceived(IAsyncResult result)
        {
            try
            {
                if (remoteSocket == null)
                {
                    return;
                }
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int received = remoteSocket.EndReceiveFrom(result, ref sender);
                byte[] decrypted = new byte[received];
                CipherFactory.CreateCipher(server.method, server.password).DecryptFinal(receiveBuffer, received, decrypted, out int decryptedLength);
                // The reply starts with three zero bytes from the new array followed by the
                // decrypted data, so n decrypted bytes go out as n + 3.
                byte[] reply = new byte[decryptedLength + 3];
                Array.Copy(decrypted, 0, reply, 3, decryptedLength);
                listenerSocket?.SendTo(reply, decryptedLength + 3, SocketFlags.None, clientEndPoint);
                // Only one receive is pending at a time, which lets receiveBuffer be reused for
                // every datagram.
                StartReceive();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
                // A datagram that fails does not end the session's only receive loop.
                try
                {
                    StartReceive();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Close2()
        {
            try
            {
                remoteSocket?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
        }
    }
}

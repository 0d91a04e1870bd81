using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Direct paths to the other devices of a room. The server's device list (hyy) names each peer's
/// public endpoint; a hello (command 48) goes to each, and its echo (49) proves the path and gives
/// the latency. Frames for a peer with a proven path go straight to it (hyz).
/// </summary>
internal sealed class RelayPeers
{
    private const byte Hello = 48;
    private const byte Echo = 49;

    /// <summary>One peer: name (hzy), endpoint (hzz), latency in ms (iaa, -1 unknown), direct path proven (iab), reached through the server (iac).</summary>
    public sealed class RelayPeer
    {
        public ushort SessionId;
        public byte[] MacAddress;
        public string hzy;
        public string hzz;
        public int iaa = -1;
        public bool iab;
        public bool iac = true;
    }

    private readonly object syncRoot = new object();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private List<RelayPeer> peers = new List<RelayPeer>();
    private byte[] sessionKey;
    private ushort sessionId;
    private Socket socket;
    private Func<uint> nextSequence;
    private Action<string> log;

    /// <summary>Binds to the session once it is set up.</summary>
    public void hyw(byte[] sessionKey, byte[] serverKey, ushort sessionId, Socket socket, EndPoint serverEndPoint, Func<uint> nextSequence, Action<string> log)
    {
        lock (syncRoot)
        {
            this.sessionKey = sessionKey;
            this.sessionId = sessionId;
            this.socket = socket;
            this.nextSequence = nextSequence;
            this.log = log;
        }
    }

    /// <summary>Forgets every peer and the session.</summary>
    public void hyx()
    {
        lock (syncRoot)
        {
            peers = new List<RelayPeer>();
            socket = null;
        }
    }

    /// <summary>Takes the server's device list and says hello to each peer.</summary>
    public void hyy(List<RelayPeer> list)
    {
        lock (syncRoot)
        {
            peers = list.Where(p => p.SessionId != sessionId).ToList();
        }
        foreach (RelayPeer peer in list)
        {
            IPEndPoint endpoint;
            if (TryParse(peer.hzz, out endpoint)) Send(Hello, (ulong)clock.ElapsedMilliseconds, endpoint);
        }
    }

    /// <summary>True while some peer has a proven direct path.</summary>
    public bool hyv()
    {
        lock (syncRoot)
        {
            return peers.Any(p => p.iab);
        }
    }

    /// <summary>The direct endpoint of the frame's destination MAC, when its path is proven.</summary>
    public bool hyz(byte[] frame, int offset, out IPEndPoint endpoint)
    {
        endpoint = null;
        lock (syncRoot)
        {
            RelayPeer peer = peers.FirstOrDefault(p => p.iab && p.MacAddress != null && Enumerable.Range(0, 6).All(i => p.MacAddress[i] == frame[offset + i]));
            return peer != null && TryParse(peer.hzz, out endpoint);
        }
    }

    /// <summary>The peer of that name or endpoint, if any.</summary>
    public bool hza(string name, out IPEndPoint endpoint)
    {
        endpoint = null;
        lock (syncRoot)
        {
            RelayPeer peer = peers.FirstOrDefault(p => p.hzy == name || p.hzz == name);
            return peer != null && TryParse(peer.hzz, out endpoint);
        }
    }

    public RelayPeer[] hzb()
    {
        lock (syncRoot)
        {
            return peers.ToArray();
        }
    }

    /// <summary>A peer's hello is echoed; an echo marks its sender's path proven and times it.</summary>
    public void hzc(EndPoint remote, byte[] buffer, int length)
    {
        if (length < FrameCodec.HeaderSize + 9) return;
        byte command = buffer[FrameCodec.HeaderSize];
        ulong stamp = FrameCodec.ReadUInt64(buffer, FrameCodec.HeaderSize + 1);
        if (command == Hello)
        {
            Send(Echo, stamp, remote);
        }
        else if (command == Echo)
        {
            lock (syncRoot)
            {
                RelayPeer peer = peers.FirstOrDefault(p => p.hzz == remote.ToString());
                if (peer == null) return;
                peer.iaa = (int)((ulong)clock.ElapsedMilliseconds - stamp);
                peer.iab = true;
                peer.iac = false;
            }
            log?.Invoke("Direct path to " + remote);
        }
    }

    private void Send(byte command, ulong stamp, EndPoint endpoint)
    {
        Socket target;
        byte[] key;
        lock (syncRoot)
        {
            target = socket;
            key = sessionKey;
        }
        if (target == null || key == null) return;
        byte[] body = new byte[9];
        body[0] = command;
        FrameCodec.WriteUInt64(body, 1, stamp);
        try
        {
            target.SendTo(FrameCodec.BuildRawFrame(key, sessionId, nextSequence(), body), endpoint);
        }
        catch (SocketException)
        {
        }
    }

    private static bool TryParse(string host, out IPEndPoint endpoint)
    {
        endpoint = null;
        int colon = host == null ? -1 : host.LastIndexOf(':');
        IPAddress address;
        int port;
        if (colon <= 0 || !IPAddress.TryParse(host.Substring(0, colon), out address) || !int.TryParse(host.Substring(colon + 1), out port)) return false;
        endpoint = new IPEndPoint(address, port);
        return true;
    }
}

/// <summary>A device seen on the virtual LAN: its address (Key), MAC (Value) and when it was last seen.</summary>
public sealed class TimedEntry
{
    public string Key;
    public string Value;
    public DateTime Timestamp;
}

/// <summary>A room peer as the tab lists it.</summary>
public sealed class ServerEntry
{
    public string Name;
    public string Host;
    public int Latency;
    public bool IsEnabled;
    public bool IsDefault;
}

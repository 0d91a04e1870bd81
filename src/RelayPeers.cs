using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Direct paths to the other devices of a room. The server's device list (SetDevices) names each
/// peer's public endpoint; a hello (command 48) goes to each, and its echo (49) proves the path and
/// gives the latency. Frames for a peer with a proven path go straight to it (TryGetDirectEndPoint).
/// </summary>
internal sealed class RelayPeers
{
    private const byte Hello = 48;
    private const byte Echo = 49;

    /// <summary>One peer: its name, endpoint, latency in ms (-1 unknown), whether a direct path is proven, and whether it is reached through the server.</summary>
    public sealed class RelayPeer
    {
        public ushort SessionId;
        public byte[] MacAddress;
        public string Name;
        public string EndPoint;
        public int LatencyMs = -1;
        public bool IsDirect;
        public bool ViaServer = true;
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
    public void Bind(byte[] sessionKey, byte[] serverKey, ushort sessionId, Socket socket, EndPoint serverEndPoint, Func<uint> nextSequence, Action<string> log)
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
    public void Clear()
    {
        lock (syncRoot)
        {
            peers = new List<RelayPeer>();
            socket = null;
        }
    }

    /// <summary>Takes the server's device list and says hello to each peer.</summary>
    public void SetDevices(List<RelayPeer> list)
    {
        lock (syncRoot)
        {
            peers = list.Where(p => p.SessionId != sessionId).ToList();
        }
        foreach (RelayPeer peer in list)
        {
            IPEndPoint endpoint;
            if (TryParse(peer.EndPoint, out endpoint)) Send(Hello, (ulong)clock.ElapsedMilliseconds, endpoint);
        }
    }

    /// <summary>True while some peer has a proven direct path.</summary>
    public bool HasDirectPath()
    {
        lock (syncRoot)
        {
            return peers.Any(p => p.IsDirect);
        }
    }

    /// <summary>The direct endpoint of the frame's destination MAC, when its path is proven.</summary>
    public bool TryGetDirectEndPoint(byte[] frame, int offset, out IPEndPoint endpoint)
    {
        endpoint = null;
        lock (syncRoot)
        {
            RelayPeer peer = peers.FirstOrDefault(p => p.IsDirect && p.MacAddress != null && Enumerable.Range(0, 6).All(i => p.MacAddress[i] == frame[offset + i]));
            return peer != null && TryParse(peer.EndPoint, out endpoint);
        }
    }

    /// <summary>The peer of that name or endpoint, if any.</summary>
    public bool TryFindPeer(string name, out IPEndPoint endpoint)
    {
        endpoint = null;
        lock (syncRoot)
        {
            RelayPeer peer = peers.FirstOrDefault(p => p.Name == name || p.EndPoint == name);
            return peer != null && TryParse(peer.EndPoint, out endpoint);
        }
    }

    public RelayPeer[] GetPeers()
    {
        lock (syncRoot)
        {
            return peers.ToArray();
        }
    }

    /// <summary>A peer's hello is echoed; an echo marks its sender's path proven and times it.</summary>
    public void HandleFrame(EndPoint remote, byte[] buffer, int length)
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
                RelayPeer peer = peers.FirstOrDefault(p => p.EndPoint == remote.ToString());
                if (peer == null) return;
                peer.LatencyMs = (int)((ulong)clock.ElapsedMilliseconds - stamp);
                peer.IsDirect = true;
                peer.ViaServer = false;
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

/*
 * Runs a UDP client that joins a room on a relay server and bridges a local virtual network
 * adapter to it. Connect derives a key from the room code and hands setup to a background thread.
 * That thread negotiates a session, opens the device, and starts a delivery thread, a receiver
 * thread and a heartbeat thread. Frames read from the device leave through OnOutboundFrame,
 * straight to a peer when a direct path is known and otherwise via the server. Received data
 * frames are queued and written to the device, control frames drive peer lists, file transfer,
 * rejection and shutdown, and Disconnect stops the threads and releases the socket and device.
 */
using System;
using System.IO.Ports;
using System.Management;

public sealed class UdpSession {
    /// <summary>
    /// Windows multimedia timer resolution calls; Establish requests a 1 ms period once the device
    /// is up, and Disconnect ends it with the same value, as the two calls must match.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    static extern uint TimeBeginPeriod(uint period);
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    static extern uint TimeEndPeriod(uint period);
    private readonly string serverHost;
    private readonly int serverPort;
    private readonly string clientLabel;
    private readonly string adapterName;
    #region Khai báo event
    /// <summary>
    /// Listener fields are changed only through the Add/Remove methods below, and each raiser
    /// copies the field to a local before invoking so a concurrent removal cannot null it mid-call.
    /// </summary>
    private System.Action<ConnectionState2, string> statusChanged;
    private System.Action<string> messageLogged;
    private System.Action<ulong, string> peerRequested;
    private System.Action<string, string> peerNameReceived;
    #endregion
    private string lastError;
    /// <summary>
    /// Volatile so the receiver, delivery and heartbeat loops see Disconnect's false without a lock
    /// and leave their loops.
    /// </summary>
    private volatile Boolean running = false;
    private System.Net.Sockets.Socket socket = null;
    private System.Net.EndPoint serverEndPoint = null;
    private DeviceHandle device = null;
    private IdCounter idCounter = null;
    /// <summary>
    /// Derived in Connect from the secret half of the room code; verifies frames from the server
    /// endpoint and signs control frames sent to it.
    /// </summary>
    private byte[] serverKey;
    /// <summary>
    /// Token handed out in the setup reply; null until negotiation succeeds and may stay null if
    /// the server grants none, in which case sealing and peer-direct sends are skipped.
    /// </summary>
    private byte[] sessionKey = null;
    private byte[] localMac = null;
    /// <summary>
    /// Zero means no active session; every sender checks it before using the socket, and Disconnect
    /// resets it.
    /// </summary>
    private ushort sessionId = 0;
    /// <summary>
    /// Static, so it changes key selection for every session in the process, not just one instance.
    /// </summary>
    public static Boolean PreferSessionKey = true;
    private PayloadPipe payloadPipe = null;
    private readonly System.Collections.Generic.List<System.Threading.Thread> workers = new System.Collections.Generic.List<System.Threading.Thread>();
    /// <summary>
    /// Receiver thread produces into this queue and the delivery thread consumes; buffers come from
    /// bufferPool and go back to it after writing, and inboundSignal wakes the consumer.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<QueuedPacket> inboundQueue = new System.Collections.Concurrent.ConcurrentQueue<QueuedPacket>();
    private readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> bufferPool = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
    private readonly System.Threading.AutoResetEvent inboundSignal = new System.Threading.AutoResetEvent(false);
    private string virtualAddress = null;
    private readonly RelayPeers relayPeers = new RelayPeers();
    private readonly FileTransferHub fileTransferHub = new FileTransferHub();
    private readonly object peerLock = new object();
    private readonly System.Collections.Generic.Dictionary<string, PeerInfo> peers = new System.Collections.Generic.Dictionary<string, PeerInfo>();
    private class PeerInfo {
        public string MacAddress;
        public string DisplayName;
        public DateTime LastSeen;
    }
    /// <summary>
    /// Approximate queue length kept with Interlocked, since ConcurrentQueue.Count is costly; caps
    /// the backlog at 4096 packets.
    /// </summary>
    private int queuedCount = 0;
    public UdpSession(string host, int port, string label, string adapter) {
        serverHost = host;
        serverPort = port;
        clientLabel = label;
        adapterName = adapter;
    }
    /// <summary>
    /// Lock-free subscribe: take a snapshot, build the combined delegate, and publish it with
    /// CompareExchange only if the field still holds the snapshot; if another thread changed it
    /// first, retry with the value it returned so no handler is lost.
    /// </summary>
    public void AddStatusListener(System.Action<ConnectionState2, string> handler) {
        System.Action<ConnectionState2, string> snapshot;
        System.Action<ConnectionState2, string> current = statusChanged;
        do {
            snapshot = current;
            System.Action<ConnectionState2, string> combined = (System.Action<ConnectionState2, string>)System.Delegate.Combine(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<ConnectionState2, string>>(ref statusChanged, combined, snapshot);
        } while (current != snapshot);
    }
    /// <summary>
    /// Same retry loop as the add method, using Delegate.Remove; removing a handler that was never
    /// added leaves the list unchanged.
    /// </summary>
    public void RemoveStatusListener(System.Action<ConnectionState2, string> handler) {
        System.Action<ConnectionState2, string> snapshot;
        System.Action<ConnectionState2, string> current = statusChanged;
        do {
            snapshot = current;
            System.Action<ConnectionState2, string> combined = (System.Action<ConnectionState2, string>)System.Delegate.Remove(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<ConnectionState2, string>>(ref statusChanged, combined, snapshot);
        } while (current != snapshot);
    }
    public void AddMessageListener(System.Action<string> handler) {
        System.Action<string> snapshot;
        System.Action<string> current = messageLogged;
        do {
            snapshot = current;
            System.Action<string> combined = (System.Action<string>)System.Delegate.Combine(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<string>>(ref messageLogged, combined, snapshot);
        } while (current != snapshot);
    }

    public void RemoveMessageListener(System.Action<string> handler) {
        System.Action<string> snapshot;
        System.Action<string> current = messageLogged;
        do {
            snapshot = current;
            System.Action<string> combined = (System.Action<string>)System.Delegate.Remove(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<string>>(ref messageLogged, combined, snapshot);
        } while (current != snapshot);
    }
    //Sự kiện nhận yêu cầu chia sẻ màn hình
    public void AddPeerListener(System.Action<ulong, string> handler) {
        System.Action<ulong, string> snapshot;
        System.Action<ulong, string> current = peerRequested;
        do {
            snapshot = current;
            System.Action<ulong, string> combined = (System.Action<ulong, string>)System.Delegate.Combine(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<ulong, string>>(ref peerRequested, combined, snapshot);
        } while (current != snapshot);
    }

    public void RemovePeerListener(System.Action<ulong, string> handler) {
        System.Action<ulong, string> snapshot;
        System.Action<ulong, string> current = peerRequested;
        do {
            snapshot = current;
            System.Action<ulong, string> combined = (System.Action<ulong, string>)System.Delegate.Remove(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<ulong, string>>(ref peerRequested, combined, snapshot);
        } while (current != snapshot);
    }
    public void AddPeerNameListener(System.Action<string, string> handler) {
        System.Action<string, string> snapshot;
        System.Action<string, string> current = peerNameReceived;
        do {
            snapshot = current;
            System.Action<string, string> combined = (System.Action<string, string>)System.Delegate.Combine(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<string, string>>(ref peerNameReceived, combined, snapshot);
        } while (current != snapshot);
    }

    public void RemovePeerNameListener(System.Action<string, string> handler) {
        System.Action<string, string> snapshot;
        System.Action<string, string> current = peerNameReceived;
        do {
            snapshot = current;
            System.Action<string, string> combined = (System.Action<string, string>)System.Delegate.Remove(snapshot, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action<string, string>>(ref peerNameReceived, combined, snapshot);
        } while (current != snapshot);
    }
    public Boolean IsRunning() {
        return running;
    }
    public void Connect(String roomCode, ulong machineId, ulong deviceId) {
        if (running) {
            return;
        }
        if (string.IsNullOrEmpty(serverHost) || (serverHost == "0.0.0.0")) {
            Fail("IP máy chủ chưa được lấy. Hãy bấm nút CẬP NHẬT IP trong menu Khác");
            return;
        }
        if (!FrameCodec.ParseDottedName(roomCode, out ulong roomId, out string secret, out string error)) {
            Fail(error);
            return;
        }
        RaiseStatus(ConnectionState2.Connecting, "Đang thực hiện cài đặt kết nối");
        Log("Room " + roomId + " | MachineId " + machineId.ToString("X16") + " | DeviceId " + deviceId.ToString("X16"));
        // The room secret is hashed to 16 bytes; both sides must derive the same key from the same
        // code or every frame fails verification.
        serverKey = FrameCodec.HashToBytes16(secret);
        idCounter = new IdCounter();
        System.Threading.Thread installer = new System.Threading.Thread(new System.Threading.ThreadStart(() => { Establish(machineId, deviceId, roomId); })) {
            IsBackground = true,
            Name = "AdptCfg"
        };
        installer.Start();
    }
    /// <summary>
    /// Order matters: running goes false and the signal fires so worker loops can exit, then three
    /// goodbye frames are sent over UDP, which gives no delivery guarantee, before the socket is
    /// closed. Closing the socket unblocks the receiver, the pipe is joined after the device is
    /// gone, and each step has its own try so one failure does not skip the rest.
    /// </summary>
    public void Disconnect() {
        running = false;
        try { inboundSignal.Set(); } catch { }
        try { fileTransferHub.Stop(); } catch { }
        try { if (socket != null && sessionId != 0) { for (int b = 0; b < 3; b++) { socket.SendTo(FrameCodec.BuildProbeFrame(serverKey, sessionId, idCounter.Next()), serverEndPoint); } } } catch { }
        try { relayPeers.Clear(); } catch { }
        PayloadPipe pipe = payloadPipe;
        try { if (pipe != null) { pipe.Stop(); } } catch { }
        try { TimeEndPeriod(1); } catch { }
        try { if (socket != null) { socket.Close(); } } catch { }
        try { if (device != null) { device.Dispose(); } } catch { }
        try { if (pipe != null) { pipe.Join(); } } catch { }
        payloadPipe = null;
        socket = null;
        device = null;
        sessionId = 0;
        lock (peerLock) { peers.Clear(); }
        RaiseStatus(ConnectionState2.Disconnected, "Đã ngắt kết nối");
        Log("Hệ thống đã ngắt kết nối");
    }
    /// <summary>
    /// Runs on the setup thread. It activates the adapter, picks a local address whose interface
    /// yields a listen address and MAC, resolves the server, negotiates a session, configures the
    /// device with the server's values, then starts the workers and binds the relay and
    /// file-transfer helpers to the new keys and session id. Any exception becomes a Fail status.
    /// </summary>
    private void Establish(ulong machineId, ulong deviceId, ulong roomId) {
        try {
            Log("Đang đồng bộ Adapter theo " + adapterName + "...");
            string mixPass;
            if (!ProcessActivator.TryActivate(adapterName, out mixPass)) {
                Fail("Không đọc được delay case " + adapterName + ": " + mixPass);
                return;
            }
            // The first address for which TryGetNetworkInterface succeeds wins; its listen address
            // and MAC are the ones used to open the device.
            System.Collections.Generic.List<string> localRelayAddresses = DeviceHandle.GetAdapterInstanceNames();
            if (localRelayAddresses.Count == 0) { Fail("Không tìm thấy LAN/VPN IPv4 song song nào để giao tiếp adapter. Adapter adapter phải đúng nhóm số 1 số 2."); return; }
            string gateway = null;
            string listen = null;
            byte[] mac = null;
            foreach (string localRelayAddress in localRelayAddresses) {
                if (DeviceHandle.TryGetNetworkInterface(localRelayAddress, adapterName, out listen, out mac)) { gateway = localRelayAddress; break; }
            }
            if (gateway == null) { Fail("Không thể mở driver adapter NPLink trên NPLink số " + adapterName + " (thiết bị trùng lắp hoặc gateway không cùng subnet/VPN " + adapterName + ". rule của anh Tuấn tìm nha). Kết nối sẽ bị ngắt."); return; }
            Log("[DEBUG] " + listen + " NPLink set bước 4 MACID: " + FrameCodec.ToColonHexString(mac)); if (mac == null || mac.Length != 6) { Fail("MACID ảo lỗi format"); return; }
            // A host name resolves to its first IPv4 address, because the socket is IPv4-only.
            if (!System.Net.IPAddress.TryParse(serverHost, out System.Net.IPAddress server)) { server = System.Array.Find(System.Net.Dns.GetHostAddresses(serverHost), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork); }
            serverEndPoint = new System.Net.IPEndPoint(server, serverPort);
            socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // 4 MiB socket buffers (4194304 bytes) let bursts queue in the kernel while the single
            // receiver thread is busy.
            socket.ReceiveBufferSize = 4194304;
            socket.SendBufferSize = 4194304;
            // On failure lastError holds either the server's rejection text or a timeout message
            // set by TryNegotiate.
            if (!TryNegotiate(roomId, machineId, deviceId, mac, out FrameCodec.ParsedPacket setup)) { Fail(lastError != null ? lastError : "Không tạo được mật mã setup"); return; }
            sessionId = setup.SourceId;
            // Zero restores an infinite wait, so the receiver blocks until a datagram arrives or
            // Disconnect closes the socket; negotiation had set it to 3000 ms.
            socket.ReceiveTimeout = 0;
            string preferredIp = setup.Ipv4[0] + "." + setup.Ipv4[1] + "." + setup.Ipv4[2] + "." + setup.Ipv4[3];
            Log("Server đã cấp dải ID mới: base=" + setup.SourceId + "| IP=" + preferredIp + ",|" + setup.Channel + ",|" + setup.Port + "| server=" + FrameCodec.ToColonHexString(mac));
            // Only logged: a MAC echoed back by the server that differs from the local one does
            // not replace the locally generated MAC.
            if (setup.MacAddress != null && setup.MacAddress.Length == 6 && FrameCodec.ToColonHexString(setup.MacAddress) != FrameCodec.ToColonHexString(mac)) { Log("Server giữ MAC cũ như anh Tuấn để trả lỗi tracking: " + FrameCodec.ToColonHexString(setup.MacAddress) + ". Client vẫn tự tạo MAC ảo mới và cấp IP mới theo yêu cầu anh Tuấn"); }
            device = new DeviceHandle();
            // running is set before any worker starts so their while loops do not exit
            // immediately; localMac and virtualAddress must be set before AnnounceName can send
            // anything.
            device.Open(gateway, listen, mac); device.AssignAddress(preferredIp, setup.Channel); device.SetMtu(setup.Port); device.SetEnabled(true); running = true; TimeBeginPeriod(1); sessionKey = setup.Token; virtualAddress = preferredIp; localMac = mac;
            // The pipe calls OnOutboundFrame for each frame it reads from the device and also
            // takes frames written back by DeliveryLoop.
            payloadPipe = new PayloadPipe(device); payloadPipe.Start(new System.Action<byte[], int>(OnOutboundFrame));
            workers.Clear(); workers.Add(new System.Threading.Thread(new System.Threading.ThreadStart(DeliveryLoop)) { IsBackground = true, Priority = System.Threading.ThreadPriority.Highest, Name = "MixNPLink Core" });
            // One receiver is created; the loop form lets the count rise, though queuedCount and
            // the per-thread buffer are what several receivers would share or duplicate.
            const int RECEIVERS = 1;
            for (int r = 0; r < RECEIVERS; r++) { workers.Add(new System.Threading.Thread(() => {
                var receiveServerBus = new byte[2048];
                System.Net.EndPoint remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                while (running) {
                    int received;
                    // Windows reports ConnectionReset on a UDP socket after an earlier send drew
                    // an ICMP unreachable, so it is skipped while running; any other error or a
                    // closed socket ends the thread.
                    try { received = socket.ReceiveFrom(receiveServerBus, ref remote); } catch (System.Net.Sockets.SocketException ex) { if (running && ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset) { continue; } break; } catch (System.ObjectDisposedException) { break; }
                    // Datagrams shorter than the header cannot be verified or parsed and are
                    // dropped.
                    if (received <= 0 || received < FrameCodec.HeaderSize) { continue; }
                    bool fromServer = remote.Equals(serverEndPoint);
                    byte reqType = receiveServerBus[1];
                    // Key choice: with PreferSessionKey set and byte 1 equal to 16 the session key
                    // is used; otherwise frames from the server endpoint use the server key and
                    // frames from anyone else the session key. E.g. a byte-1 value of 1 from the
                    // server verifies with serverKey, the same from a peer with sessionKey.
                    byte[] mixKey = PreferSessionKey && reqType == 16 ? sessionKey : fromServer ? serverKey : sessionKey;
                    if (mixKey == null || !FrameCodec.VerifyFrame(mixKey, receiveServerBus, received)) { continue; }
                    FrameCodec.PacketHeader parsedHeader = FrameCodec.ParseHeader(receiveServerBus);
                    // Flags 16 carries a device frame; flags 1 carries a control command in the
                    // first payload byte.
                    if (parsedHeader.Flags == 16) {
                        int payloadLength = received - FrameCodec.HeaderSize;
                        if (payloadLength <= 0) { continue; }
                        byte[] frame;
                        int offset;
                        int frameLength;
                        // When sealing is on, the payload is opened with the session id and
                        // sequence from the header, which must match the values the sender sealed
                        // with; a failed open drops the packet.
                        if (PayloadCipher.CompressionRequested && sessionKey != null) {
                            if (!PayloadCipher.Open(receiveServerBus, FrameCodec.HeaderSize, payloadLength, sessionKey, parsedHeader.SessionId, parsedHeader.Sequence, out frame, out frameLength)) { continue; }
                            offset = 0;
                        } else {
                            frame = receiveServerBus;
                            offset = FrameCodec.HeaderSize;
                            frameLength = payloadLength;
                        }
                        // The 1400-byte ceiling matches the size of pooled buffers, so the copy
                        // into a rented buffer cannot overrun it.
                        if (frameLength <= 0 || frameLength > 1400) { continue; }
                        // A frame whose type bytes at offsets 12–13 are 136,181 is a name
                        // announcement built by AnnounceName: IPv4 bytes at 14–17, then up to 64
                        // name bytes. It only raises peerNameReceived and is never written to the
                        // device.
                        if (frameLength >= 18 && frame[offset + 12] == 136 && frame[offset + 13] == 181) {
                            string peerIp = frame[offset + 14] + "." + frame[offset + 15] + "." + frame[offset + 16] + "." + frame[offset + 17];
                            int nameLength = frameLength - 18;
                            if (nameLength < 0) { nameLength = 0; }
                            if (nameLength > 64) { nameLength = 64; }
                            string peerName = nameLength > 0 ? System.Text.Encoding.UTF8.GetString(frame, offset + 18, nameLength) : string.Empty;
                            var nameHandler = peerNameReceived;
                            if (nameHandler != null && !string.IsNullOrEmpty(peerName)) { nameHandler(peerIp, peerName); }
                        } else {
                            TrackPeer(frame, offset, frameLength);
                            byte[] reqBus = RentBuffer();
                            Buffer.BlockCopy(frame, offset, reqBus, 0, frameLength);
                            // When the delivery thread lags 4096 packets behind, new packets are
                            // dropped and their buffer goes straight back to the pool.
                            if (queuedCount < 4096) {
                                inboundQueue.Enqueue(new QueuedPacket { Data = reqBus, Length = frameLength });
                                System.Threading.Interlocked.Increment(ref queuedCount);
                                inboundSignal.Set();
                            } else {
                                ReturnBuffer(reqBus);
                            }
                        }
                    } else if (parsedHeader.Flags == 1) {
                        byte t = receiveServerBus[FrameCodec.HeaderSize];
                        // From the server, command 17 replaces the relay device list, 3
                        // disconnects, 32 is a screen-share request, and 5 with at least 14 bytes
                        // is a rejection. Frames from other senders with commands 32–47 go to the
                        // file-transfer hub, and the rest to relayPeers; because the server test
                        // comes first, 32 means different things by sender.
                        if (fromServer) {
                            if (t == 17) { relayPeers.SetDevices(FrameCodec.ParseDeviceList(receiveServerBus, received)); }
                            else if (t == 3) { Log("Nhận lệnh đóng kết nối từ server"); Disconnect(); return; }
                            else if (t == 32) {
                                if (FrameCodec.TryParseTextMessage(receiveServerBus, received, out ulong rid, out string rname)) { Log("Có yêu cầu chia sẻ màn hình mã phòng: " + rid + " Tên: " + (!string.IsNullOrEmpty(rname) ? rname : "N/A") + "(đã tự động gửi pass xác nhận)"); var handler = peerRequested;
                                    if (handler != null) { handler(rid, rname); }
                                }
                            } else if (t == 5 && received >= 14) {
                                // Byte 13 holds the rejection status code, also read this way
                                // during negotiation; Disconnect here ends the receiver via the
                                // return.
                                string reason = FrameCodec.DescribeStatusCode(receiveServerBus[13]);
                                Log("Bị từ chối: " + reason);
                                RaiseStatus(ConnectionState2.Error, reason);
                                Disconnect();
                                return;
                            }
                        }
                        else if (t >= 32 && t <= 47) { FileTransferHub recvB = fileTransferHub; if (recvB != null) { recvB.Receive(receiveServerBus, received, remote as System.Net.IPEndPoint); } }
                        else {
                            relayPeers.HandleFrame(remote, receiveServerBus, received);
                        }
                    }
                }
            }) { IsBackground = true, Priority = System.Threading.ThreadPriority.Highest, Name = "MixNPLink Receiver " + r.ToString() });
            }
            // All three kinds of thread are created first and started together, after running is
            // true.
            workers.Add(new System.Threading.Thread(new System.Threading.ThreadStart(HeartbeatLoop)) { IsBackground = true, Name = "MixNPLink Heartbeat" });
            foreach (System.Threading.Thread worker in workers) { worker.Start(); }
            // The relay and hub receive the session key and id only after the threads start, so a
            // peer frame arriving in that short gap reaches relayPeers before Bind.
            relayPeers.Bind(sessionKey, serverKey, sessionId, socket, serverEndPoint, new System.Func<uint>(idCounter.Next), new System.Action<string>(Log));
            fileTransferHub.NameProvider = new System.Func<string>(GetAddressForHub);
            fileTransferHub.SendHandler = new System.Action<byte[], System.Net.IPEndPoint>(SendToPeer);
            fileTransferHub.EncryptionKey = sessionKey;
            fileTransferHub.SessionId = sessionId;
            fileTransferHub.Start2();
            Log(sessionKey != null ? "Đã bật ADAPTER MixNPLink round-trip; MIXKEY chỉ tồn tại trên máy này" : "Máy này chưa nhận được MIXKEY do server không cấp NLADP, hệ thống NET sẽ vẫn hoạt động nhưng\ncác máy sau sẽ không thể giao tiếp được LAN"); RaiseStatus(ConnectionState2.Connected, "Đang hoạt động - IP: " + preferredIp);
            // An immediate announcement lets peers learn this name without waiting for the first
            // heartbeat cycle.
            try { AnnounceName(); }
            catch { }
        }
        catch (Exception ex) {
            Fail("Lỗi thực thi kết nối: " + ex.Message + ". Kết nối sẽ bị hủy bỏ.");
        }
    }
    /// <summary>
    /// Sends a session request and waits up to 30 s for a setup reply (command 2) whose Sequence
    /// echoes the random idem value, so stale replies to earlier attempts are ignored. Each 3 s
    /// receive timeout resends, up to five sends in all, unless the server has signalled command
    /// 35. With no reply at all, sends go out at about 0, 3, 6, 9 and 12 s and the call gives up at
    /// 30 s.
    /// </summary>
    private Boolean TryNegotiate(ulong roomId, ulong machineId, ulong deviceId, byte[] mid, out FrameCodec.ParsedPacket setup) {
        setup = default(FrameCodec.ParsedPacket);
        lastError = null;
        uint idem = (uint)new System.Random().Next(int.MinValue, int.MaxValue);
        socket.ReceiveTimeout = 3000;
        byte[] fromServerBus = new byte[256];
        bool adapterNegotiation = false;
        int sent = 0;
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        Action send = delegate {
            ulong now = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            socket.SendTo(FrameCodec.BuildSessionFrame(serverKey, idCounter.Next(), roomId, now, idem, machineId, deviceId, mid), serverEndPoint);
        };
        send();
        sent = 1;
        while (DateTime.UtcNow < deadline) {
            try {
                System.Net.EndPoint remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                int recv = socket.ReceiveFrom(fromServerBus, ref remote);
                if (recv < 13) { continue; }
                FrameCodec.PacketHeader p = FrameCodec.ParseHeader(fromServerBus);
                byte cmd = fromServerBus[FrameCodec.HeaderSize];
                // A verified rejection from the server endpoint ends negotiation at once with its
                // status text; this is checked before the general verification so the rejection
                // wins.
                if (p.Flags == 1 && cmd == 5 && remote.Equals(serverEndPoint) && FrameCodec.VerifyFrame(serverKey, fromServerBus, recv)) {
                    lastError = FrameCodec.DescribeStatusCode(fromServerBus[13]);
                    Log("Server từ chối: " + lastError);
                    return false;
                }

                if (!FrameCodec.VerifyFrame(serverKey, fromServerBus, recv)) { continue; }
                if (cmd == 2) {
                    FrameCodec.ParsedPacket parsedSetup = FrameCodec.ParseDetailedPacket(fromServerBus, recv);
                    if (parsedSetup.Sequence != idem) { continue; }
                    setup = parsedSetup; return true;
                } else if (cmd == 35 && !adapterNegotiation) {
                    adapterNegotiation = true;
                    RaiseStatus(ConnectionState2.Connecting, "Đang chuyển nối giao tiếp mã hoá sang chế độ ADAPTER ECHA.");
                    Log("Server bắt đầu đối soát adapter protocol");
                }
            }
            catch (System.Net.Sockets.SocketException) { if (!adapterNegotiation && sent < 5) { send(); sent++; } }
        }
        // An earlier rejection text is kept; otherwise the message depends on whether the server
        // ever started the command-35 phase.
        lastError = lastError == null ? (adapterNegotiation ? "Server adapter v2 timeout/không cấp lại MIXKEY trong setup" : "Server bận/không phản hồi setup") : lastError;
        return false;
    }
    /// <summary>
    /// Sleeps in one-second steps so a stop is noticed within about a second; announces the name
    /// every 4 s and sends a server heartbeat every third cycle, about every 12 s.
    /// </summary>
    private void HeartbeatLoop() {
        int cycles = 0;
        while (running) {
            for (int w = 0; w < 4 && running; w++) { System.Threading.Thread.Sleep(1000); }
            if (!running) { break; }
            AnnounceName();
            if ((++cycles % 3) == 0) { try { if (socket != null && sessionId != 0) { socket.SendTo(FrameCodec.BuildHeartbeatFrame(serverKey, sessionId, idCounter.Next()), serverEndPoint); } } catch { } }
        }
    }
    private void AnnounceName() {
        try {
            if (socket == null || sessionId == 0 || localMac == null || String.IsNullOrEmpty(virtualAddress)) { return; }
            string[] g = virtualAddress.Split('.');
            if (g.Length != 4) { return; }
            byte[] name = System.Text.Encoding.UTF8.GetBytes(Environment.MachineName != null ? Environment.MachineName : string.Empty);
            // 63 bytes keeps the name under the receiver's 64-byte read limit; truncation may
            // split a multi-byte UTF-8 character.
            if (name.Length > 63) { Array.Resize(ref name, 63); }
            int m = 18 + name.Length;
            byte[] msg = new byte[m];
            for (int i = 0; i < 6; i++) { msg[i] = 255; }
            Buffer.BlockCopy(localMac, 0, msg, 6, 6);
            msg[12] = 136; msg[13] = 181;
            for (int i = 0; i < 4; i++) { msg[14 + i] = (byte)int.Parse(g[i]); }
            Buffer.BlockCopy(name, 0, msg, 18, name.Length);
            uint seq = idCounter.Next();
            byte[] send = msg;
            int sendLength = m;
            if (PayloadCipher.CompressionRequested && sessionKey != null) {
                int encLength = 0;
                // The same seq is used to seal and in the outer frame, because the receiver opens
                // with the header's sequence; a null result falls back to the plain frame.
                byte[] encCall = PayloadCipher.Seal(msg, m, sessionKey, sessionId, seq, out encLength);
                if (encCall != null) { send = encCall; sendLength = encLength; }
            }
            byte[] mixKeyCall = PreferSessionKey && sessionKey != null ? sessionKey : serverKey;
            socket.SendTo(FrameCodec.BuildDataFrame(mixKeyCall, sessionId, seq, send, sendLength), serverEndPoint);
        }
        catch { }
    }
    /// <summary>
    /// Called by the pipe for each frame read from the device. Frames over 1388 bytes are dropped.
    /// A frame whose destination relayPeers can map to a direct endpoint goes there signed with the
    /// session key; anything else goes to the server with the key PreferSessionKey selects.
    /// </summary>
    private void OnOutboundFrame(byte[] pc, int len) {
        if (len > 1388) { return; }
        try {
            System.Net.IPEndPoint localResponse = null;
            // A direct path is only tried when relayPeers reports one exists, and the lookup reads
            // the frame from offset 0.
            bool hostTest = relayPeers.HasDirectPath() && relayPeers.TryGetDirectEndPoint(pc, 0, out localResponse);
            uint seq = idCounter.Next();
            byte[] payload = pc;
            int payloadLength = len;
            if (PayloadCipher.CompressionRequested && sessionKey != null) {
                int sealedLength;
                byte[] sealedData = PayloadCipher.Seal(pc, len, sessionKey, sessionId, seq, out sealedLength);
                if (sealedData != null) { payload = sealedData; payloadLength = sealedLength; }
            }
            if (hostTest) { socket.SendTo(FrameCodec.BuildDataFrame(sessionKey, sessionId, seq, payload, payloadLength), localResponse); }
            else { localResponse = null; socket.SendTo(FrameCodec.BuildDataFrame(PreferSessionKey && sessionKey != null ? sessionKey : serverKey, sessionId, seq, payload, payloadLength), serverEndPoint); }
        } catch { }
    }
    /// <summary>
    /// Reuses a pooled buffer when available; new buffers are 1400 bytes, the largest frame the
    /// receiver accepts.
    /// </summary>
    private byte[] RentBuffer() {
        byte[] callData;
        if (bufferPool.TryDequeue(out callData)) {
            return callData;
        }
        return new byte[1400];
    }
    /// <summary>
    /// The pool is capped at 4096 entries; extra buffers are left for the garbage collector.
    /// </summary>
    private void ReturnBuffer(byte[] buffer) {
        if (bufferPool.Count < 4096) {
            bufferPool.Enqueue(buffer);
        }
    }
    /// <summary>
    /// Single consumer of inboundQueue; each dequeued packet is written to the device and its
    /// buffer returned even if the write throws.
    /// </summary>
    private void DeliveryLoop() {
        while (running) {
            QueuedPacket job;
            if (inboundQueue.TryDequeue(out job)) {
                System.Threading.Interlocked.Decrement(ref queuedCount);
                try { payloadPipe.Write(job.Data, 0, job.Length); } catch { }
                ReturnBuffer(job.Data);
            } else {
                // The 20 ms wait bounds how long the loop can miss running going false if no
                // signal arrives.
                inboundSignal.WaitOne(20);
            }
        }
    }
    /// <summary>
    /// Records the source MAC (bytes 6–11) of each received device frame. For ARP (type 0x0806) the
    /// sender IPv4 is at bytes 28–31, for IPv4 (0x0800) the source is at 26–29; other types update
    /// only LastSeen.
    /// </summary>
    private void TrackPeer(byte[] f, int p, int l) {
        if (l < 14) {
            return;
        }
        byte[] sm = new byte[6];
        Buffer.BlockCopy(f, p + 6, sm, 0, 6);
        int et = (f[p + 12] << 8) | f[p + 13];
        string srcIp = null;
        if (et == 0x0806 && l >= 32) {
            srcIp = f[p + 28] + "." + f[p + 29] + "." + f[p + 30] + "." + f[p + 31];
        } else if (et == 0x0800 && l >= 30) {
            srcIp = f[p + 26] + "." + f[p + 27] + "." + f[p + 28] + "." + f[p + 29];
        }
        string key = FrameCodec.ToColonHexString(sm);
        lock (peerLock) {
            // Entries are keyed by colon-hex MAC and never removed while running; the IP label is
            // overwritten only when one could be read, and Disconnect clears the table.
            if (!peers.TryGetValue(key, out PeerInfo st)) { st = new PeerInfo(); st.MacAddress = key; peers[key] = st; }
            if (srcIp != null) { st.DisplayName = srcIp; }
            st.LastSeen = DateTime.Now;
        }
    }
    /// <summary>
    /// Copies entries under the lock so callers get an array that later receiver updates do not
    /// change.
    /// </summary>
    public TimedEntry[] GetPeerStatuses() {
        TimedEntry[] uc;
        int k;
        TimedEntry[] result;
        lock (peerLock) {
            uc = new TimedEntry[peers.Count];
            k = 0;
            foreach (PeerInfo st in peers.Values) {
                uc[k++] = new TimedEntry { Key = st.DisplayName, Value = st.MacAddress, Timestamp = st.LastSeen };
            }
            result = uc;
        }
        return result;
    }

    public FileTransferHub GetLocalBridge() {
        return fileTransferHub;
    }
    public void SetRelayMode(ulong kid, Boolean mux) {
        // Like SendTimeProbe below, silently does nothing without an active session and swallows
        // send errors.
        try { if (socket != null && sessionId != 0) { socket.SendTo(FrameCodec.BuildFlagFrame(serverKey, sessionId, idCounter.Next(), kid, mux), serverEndPoint); } } catch { }
    }
    public void SendTimeProbe(ulong kid) {
        try { if (socket != null && sessionId != 0) { socket.SendTo(FrameCodec.BuildRequestFrame(serverKey, sessionId, idCounter.Next(), kid), serverEndPoint); } } catch { }
    }
    public String GetVirtualAddress() {
        return virtualAddress;
    }
    /// <summary>
    /// Maps relay rows to ServerEntry: IsEnabled carries IsDirect and IsDefault carries ViaServer.
    /// </summary>
    public ServerEntry[] GetPeerSnapshots() {
        RelayPeers.RelayPeer[] rows = relayPeers.GetPeers();
        ServerEntry[] r = new ServerEntry[rows.Length];
        for (int i = 0; i < rows.Length; i++) {
            r[i] = new ServerEntry { Name = rows[i].Name, Host = rows[i].EndPoint, Latency = rows[i].LatencyMs, IsEnabled = rows[i].IsDirect, IsDefault = rows[i].ViaServer };
        }
        return r;
    }
    public Boolean TryGetPeerEndPoint(String peer, out System.Net.IPEndPoint remote) {
        return relayPeers.TryFindPeer(peer, out remote);
    }
    private void RaiseStatus(ConnectionState2 l, string m) {
        var handler = statusChanged;
        if (handler != null) handler(l, m);
    }
    private void Log(string m) {
        var handler = messageLogged;
        if (handler != null) handler(m);
    }
    /// <summary>
    /// Reports an error both as status and in the log.
    /// </summary>
    private void Fail(string m) {
        RaiseStatus(ConnectionState2.Error, m);
        Log(m);
    }
    private string GetAddressForHub() {
        return virtualAddress;
    }
    /// <summary>
    /// Used by the file-transfer hub; sends nothing when no session key was granted or no endpoint
    /// is given.
    /// </summary>
    private void SendToPeer(byte[] pc, System.Net.IPEndPoint rm) {
        try {
            if (sessionKey != null && rm != null) { socket.SendTo(FrameCodec.BuildRawFrame(sessionKey, sessionId, idCounter.Next(), pc), rm); }
        } catch { }
    }
    /// <summary>
    /// Queue item: Data is a pooled 1400-byte buffer, and Length is how much of it holds the frame.
    /// </summary>
    private struct QueuedPacket {
        public byte[] Data;
        public int Length;
    }
}

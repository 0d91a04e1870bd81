/*
 * Moves files between two peers over a datagram transport that the host supplies through
 * SendHandler and Receive, and reports progress through the incoming and status handlers. A sender
 * repeats an offer of its file list until the receiver marks it seen, accepts or rejects it. After
 * acceptance, the sender streams 1200-byte chunks through four worker threads, within a sliding
 * window of 256 chunks that cumulative acks move forward. Incoming datagrams pass from Receive to
 * a dispatch thread, which handles control packets itself and sends data packets through four
 * decrypt threads to one data thread that writes chunks in order. Both directions share two
 * id-keyed job maps guarded by one lock, and packets queued by Receive are processed only after
 * Start2 has started the threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class FileTransferHub
{
    /// <summary>
    /// Packet type codes, found at the first byte of each packet built here and at offset
    /// HeaderSize in each received buffer.
    /// </summary>
    private const byte PktOffer = 32;
    private const byte PktSeen = 33;
    private const byte PktReject = 34;
    private const byte PktData = 35;
    private const byte PktAck = 36;
    private const byte PktDone = 37;
    private const byte PktCancel = 38;
    private const byte PktAccept = 39;
    /// <summary>
    /// Received buffers carry this many bytes ahead of the type byte, so every parse adds
    /// HeaderSize to the field offsets used when building packets.
    /// </summary>
    private const int HeaderSize = 12;
    /// <summary>
    /// Bytes per data chunk. A file of 2500 bytes splits into chunks 0 and 1 of 1200 bytes and
    /// chunk 2 of 100 bytes.
    /// </summary>
    private const int ChunkSize = 1200;
    /// <summary>
    /// Maximum number of unacknowledged chunks the sender keeps in flight, and how far ahead of the
    /// next expected chunk the receiver buffers out-of-order blocks.
    /// </summary>
    private const uint Window = 256;

    public Action<byte[], IPEndPoint> SendHandler;
    public Func<string> NameProvider;
    public byte[] EncryptionKey;
    public ushort SessionId;

    /// <summary>
    /// Multicast delegates that the Add/Remove methods below swap without locking. Readers copy the
    /// field before invoking it.
    /// </summary>
    private Action<ConnectionInfo> _onIncoming;
    private Action<ConnectionInfo> _onStatus;
    private Thread[] _workers;
    private Thread _dataThr;
    private Thread _dispThr;
    private volatile bool _running;
    /// <summary>
    /// Last job id issued for outgoing jobs. It only grows, under _lock, so an id is not reused
    /// while the object lives.
    /// </summary>
    private uint _idSeq;
    private readonly object _lock = new object();
    private readonly Dictionary<uint, OutgoingTransfer> _send = new Dictionary<uint, OutgoingTransfer>(); // job dang GUI
    private readonly Dictionary<uint, IncomingTransfer> _recv = new Dictionary<uint, IncomingTransfer>(); // job dang NHAN
    /// <summary>
    /// Raw datagrams copied by Receive and waiting for DispatchLoop.
    /// </summary>
    private readonly ConcurrentQueue<ReceivedPacket> _inData = new ConcurrentQueue<ReceivedPacket>();
    private readonly AutoResetEvent _inDataEvt = new AutoResetEvent(false);
    /// <summary>
    /// Data packets waiting for a CryptWorkerLoop thread. After decryption they move to _plainData
    /// for DataLoop.
    /// </summary>
    private readonly ConcurrentQueue<ReceivedPacket> _cryptIn = new ConcurrentQueue<ReceivedPacket>();
    private readonly AutoResetEvent _cryptEvt = new AutoResetEvent(false);
    private readonly ConcurrentQueue<ReceivedPacket> _plainData = new ConcurrentQueue<ReceivedPacket>();
    private readonly AutoResetEvent _plainEvt = new AutoResetEvent(false);

    /// <summary>
    /// Each of these four methods reads the delegate, builds the combined or reduced delegate, and
    /// retries while another thread has replaced the field in the meantime, so concurrent
    /// subscriptions are not lost.
    /// </summary>
    public void AddIncomingHandler(Action<ConnectionInfo> e) { Action<ConnectionInfo> o; Action<ConnectionInfo> n; do { o = _onIncoming; n = (Action<ConnectionInfo>)Delegate.Combine(o, e); } while (Interlocked.CompareExchange(ref _onIncoming, n, o) != o); }
    public void RemoveIncomingHandler(Action<ConnectionInfo> e) { Action<ConnectionInfo> o; Action<ConnectionInfo> n; do { o = _onIncoming; n = (Action<ConnectionInfo>)Delegate.Remove(o, e); } while (Interlocked.CompareExchange(ref _onIncoming, n, o) != o); }
    public void AddStatusHandler(Action<ConnectionInfo> e) { Action<ConnectionInfo> o; Action<ConnectionInfo> n; do { o = _onStatus; n = (Action<ConnectionInfo>)Delegate.Combine(o, e); } while (Interlocked.CompareExchange(ref _onStatus, n, o) != o); }
    public void RemoveStatusHandler(Action<ConnectionInfo> e) { Action<ConnectionInfo> o; Action<ConnectionInfo> n; do { o = _onStatus; n = (Action<ConnectionInfo>)Delegate.Remove(o, e); } while (Interlocked.CompareExchange(ref _onStatus, n, o) != o); }

    public void Start2()
    {
        // A second call while running starts no extra threads.
        if (_running) return;
        _running = true;
        _dispThr = new Thread(DispatchLoop) { IsBackground = true, Name = "hf-dispatch" };
        _dispThr.Start();
        _dataThr = new Thread(DataLoop) { IsBackground = true, Name = "hf-send" };
        _dataThr.Start();
        // The threads run on the same decrypted-data pipeline in this order: dispatch, four
        // decrypt workers, then one data thread.
        _workers = new Thread[4];               // goi crypt xuong thread bo doc UDP
        for (int i = 0; i < 4; i++) { _workers[i] = new Thread(CryptWorkerLoop) { IsBackground = true, Name = "hf-crypt" + i }; _workers[i].Start(); }
    }

    public void Stop()
    {
        // Clearing _running ends every loop at its next check. The Set calls wake loops waiting on
        // their events so they exit without waiting out their timeouts.
        _running = false;
        _inDataEvt.Set(); _cryptEvt.Set(); _plainEvt.Set();
        // Outgoing jobs are flagged cancelled and all their events are signalled, so their
        // SendThread leaves any wait. Incoming jobs have their file stream and timer closed. Both
        // maps are then emptied.
        lock (_lock) { foreach (OutgoingTransfer t in _send.Values) { t.isCancelled = true; t.acceptSignal.Set(); t.finishSignal.Set(); t.chunkAckSignal.Set(); } foreach (IncomingTransfer t in _recv.Values) t.Close(); _send.Clear(); _recv.Clear(); }
    }

    public void Receive(byte[] data, int length, IPEndPoint from)
    {
        // The packet is copied because the caller's buffer may be reused before the dispatch
        // thread reads it.
        byte[] copy = new byte[length];
        Buffer.BlockCopy(data, 0, copy, 0, length);
        _inData.Enqueue(new ReceivedPacket { Data = copy, Length = length, Endpoint = from });
        _inDataEvt.Set();
    }

    // ============= API GUI =============
    public ConnectionInfo SendFiles(string title, IPEndPoint target, string[] paths)
    {
        // BytesSent holds the total size of the queued files, and the job starts in Waiting. The
        // same object is returned to the caller and passed to every status notification.
        ConnectionInfo job = new ConnectionInfo { ServerConfig = JobKind.Outgoing, Hostname = title, RemoteEndPoint = target, Tags = paths, State = ConnectionState3.Waiting, StartTime = DateTime.UtcNow };
        if (target == null)
        {
            job.State = ConnectionState3.Failed;
            job.Username = "Chua lay duoc dia chi ket noi cua may nhan";
            NotifyStatus(job);
            return job;
        }
        OutgoingTransfer session = new OutgoingTransfer { Info = job, Endpoint = target };
        foreach (string path in paths)
        {
            FileInfo fi;
            // Paths that are missing or that throw while being inspected are skipped silently, so
            // the job carries only readable files.
            try { fi = new FileInfo(path); if (!fi.Exists) continue; }
            catch { continue; }
            job.Peers.Add(new FileEntry { Name = Path.GetFileName(path), Size = fi.Length });
            session.filePaths.Add(path);
            job.BytesSent += fi.Length;
        }
        if (job.Peers.Count == 0)
        {
            job.State = ConnectionState3.Failed;
            job.Username = "Khong co tep hop le de gui";
            NotifyStatus(job);
            return job;
        }
        // The id is issued and the job registered under one lock, so an ack or accept that arrives
        // at once can already find the job.
        lock (_lock) { job.Id = ++_idSeq; _send[job.Id] = session; }
        new Thread(() => SendThread(session)) { IsBackground = true, Name = "hf-job-" + job.Id }.Start();
        return job;
    }

    /// <summary>
    /// Marks the offer as seen: isAborted stops the 5-second expiry timer from rejecting it, the
    /// timer is disposed, and PktSeen tells the sender to stop re-offering and wait up to two
    /// minutes for the answer.
    /// </summary>
    public void AbortIncoming(uint jobId)
    {
        IncomingTransfer job;
        lock (_lock) { _recv.TryGetValue(jobId, out job); }
        if (job == null) return;
        job.isAborted = true;
        try { if (job.timer != null) job.timer.Dispose(); } catch { }
        SendControl(PktSeen, jobId, job.Info.RemoteEndPoint);
    }

    public void AcceptIncoming(uint jobId, string saveDir)
    {
        IncomingTransfer job;
        lock (_lock) { _recv.TryGetValue(jobId, out job); }
        if (job == null) return;
        // Setting isAborted here also keeps the expiry timer, if it fires now, from rejecting the
        // offer being accepted.
        job.isAborted = true;
        job.Info.Note = saveDir; job.Info.State = ConnectionState3.Transferring; job.Info.StartTime = DateTime.UtcNow;
        job.isAccepted = true;
        try { Directory.CreateDirectory(saveDir); } catch { }
        // Opens the first target file. On failure OpenFile calls FailIncoming, which removes the
        // job and sends PktCancel, so no accept is sent.
        OpenFirstFile(job);
        if (job.stream == null) return;
        SendControl(PktAccept, jobId, job.Info.RemoteEndPoint);
        NotifyStatus(job.Info);
    }

    /// <summary>
    /// Called by the offer timer and by the host: removes the job, sends PktReject so the sender
    /// finishes as Declined, and closes any resources.
    /// </summary>
    public void ExpireIncoming(uint jobId)
    {
        IncomingTransfer job;
        lock (_lock) { _recv.TryGetValue(jobId, out job); if (job != null) _recv.Remove(jobId); }
        if (job == null) return;
        job.Info.State = ConnectionState3.Declined; job.Info.EndTime = DateTime.UtcNow;
        SendControl(PktReject, jobId, job.Info.RemoteEndPoint);
        job.Close();
        NotifyStatus(job.Info);
    }

    /// <summary>
    /// An id may name an outgoing and an incoming job at once, so both maps are checked. The
    /// outgoing job is only flagged here; its SendThread removes it when it wakes on the signalled
    /// events.
    /// </summary>
    public void CancelTransfer(uint jobId)
    {
        lock (_lock)
        {
            OutgoingTransfer session;
            if (_send.TryGetValue(jobId, out session))
            {
                session.isCancelled = true;
                session.chunkAckSignal.Set();
                session.acceptSignal.Set();
                session.finishSignal.Set();
                SendControl(PktCancel, jobId, session.Endpoint);
            }
            IncomingTransfer job;
            if (_recv.TryGetValue(jobId, out job))
            {
                job.Info.State = ConnectionState3.Cancelled;
                job.Close();
                _recv.Remove(jobId);
                SendControl(PktCancel, jobId, job.Info.RemoteEndPoint);
                NotifyStatus(job.Info);
            }
        }
    }

    private void DispatchLoop()
    {
        // Drains every queued packet before waiting. The 100 ms timeout bounds how long a stopped
        // loop takes to notice _running is false.
        while (_running)
        {
            ReceivedPacket p;
            while (_inData.TryDequeue(out p)) HandlePacket(p);
            _inDataEvt.WaitOne(100);
        }
    }

    private void CryptWorkerLoop()
    {
        while (_running)
        {
            ReceivedPacket p;
            if (_cryptIn.TryDequeue(out p))
            {
                // A packet that throws while decrypting is still forwarded, and HandleData then
                // decides whether to use it.
                try { DecryptPacket(p); } catch { }
                // Four workers decrypt in parallel, so packets may reach _plainData out of order.
                // HandleData reorders them by chunk index.
                _plainData.Enqueue(p);
                _plainEvt.Set();
            }
            else _cryptEvt.WaitOne(20);
        }
    }

    private void DataLoop()
    {
        while (_running)
        {
            ReceivedPacket p;
            if (_plainData.TryDequeue(out p))
            {
                int off = HeaderSize;
                // The id needs the type byte plus four bytes. HandleData checks the full 13-byte
                // data header itself.
                if (p.Length >= off + 5)
                {
                    uint id = FrameCodec.ReadUInt32(p.Data, off + 1);
                    try { HandleData(p, id, off); } catch { }
                }
            }
            else _plainEvt.WaitOne(20);
        }
    }

    /// <summary>
    /// Data packet layout after the prefix: type (1), job id (4), file index (2), chunk index (4),
    /// payload length (2), then the payload at offset 13. The payload is decrypted in place.
    /// </summary>
    private void DecryptPacket(ReceivedPacket p)
    {
        int off = HeaderSize;
        if (p.Length < off + 13) return;
        uint id = FrameCodec.ReadUInt32(p.Data, off + 1);
        int fileIndex = FrameCodec.ReadUInt16(p.Data, off + 5);
        uint offset = FrameCodec.ReadUInt32(p.Data, off + 7);
        int len = FrameCodec.ReadUInt16(p.Data, off + 11);
        // A declared length beyond the received bytes leaves the payload untouched.
        if (off + 13 + len > p.Length) return;
        if (EncryptionKey != null && len > 0)
        {
            // The keystream uses the sender's session id from the frame prefix, together with id,
            // file index and chunk index, matching the values SendChunk used when it encrypted the
            // payload.
            ushort peerSession = FrameCodec.ParseHeader(p.Data).SessionId;
            PayloadCipher.ApplyKeystream(EncryptionKey, PayloadCipher.BuildHeader(peerSession, id, (ushort)fileIndex, offset), p.Data, off + 13, len);
        }
    }

    private void HandlePacket(ReceivedPacket p)
    {
        int off = HeaderSize;
        // A buffer must hold the type byte and the four-byte id before any handler runs.
        if (p.Length <= off) return;
        byte type = p.Data[off];
        if (p.Length < off + 5) return;
        uint id = FrameCodec.ReadUInt32(p.Data, off + 1);
        switch (type)
        {
            case PktOffer: HandleOffer(p, id, off); return;
            // Seen, accept and reject are honoured only from the endpoint the job was sent to.
            // Unknown ids pass the check, and the handlers then find no job.
            case PktSeen: if (FromSendPeer(id, p.Endpoint)) OnOfferSeen(id); return;
            case PktAccept: if (FromSendPeer(id, p.Endpoint)) OnAccepted(id); return;
            case PktReject: if (FromSendPeer(id, p.Endpoint)) OnDeclined(id); return;
            // Data packets bypass the endpoint check here. HandleData checks the endpoint after
            // decryption.
            case PktData: _cryptIn.Enqueue(p); _cryptEvt.Set(); return;
            case PktAck: HandleAck(p, id, off); return;
            case PktDone: if (FromRecvPeer(id, p.Endpoint)) HandleDone(id); return;
            // Incoming ids are chosen by their senders, so one id may name a job on each side:
            // a cancel ends only the job whose peer sent it.
            case PktCancel: HandleCancel(id, p.Endpoint); return;
            default: return;
        }
    }

    private bool FromSendPeer(uint id, IPEndPoint from)
    {
        OutgoingTransfer t;
        lock (_lock) { _send.TryGetValue(id, out t); }
        // Returns true when no job exists, so callers must still cope with a missing job.
        return t == null || SameEndpoint(t.Endpoint, from);
    }

    private bool FromRecvPeer(uint id, IPEndPoint from)
    {
        IncomingTransfer t;
        lock (_lock) { _recv.TryGetValue(id, out t); }
        return t == null || SameEndpoint(t.Info.RemoteEndPoint, from);
    }

    /// <summary>
    /// Compares port and address, turning IPv4-mapped IPv6 addresses into IPv4 first, so a peer
    /// seen once through a dual-stack socket and once as plain IPv4 still matches. A null endpoint
    /// never matches.
    /// </summary>
    private static bool SameEndpoint(IPEndPoint a, IPEndPoint b)
    {
        if (a == null || b == null || a.Port != b.Port) return false;
        IPAddress x = a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address;
        IPAddress y = b.Address.IsIPv4MappedToIPv6 ? b.Address.MapToIPv4() : b.Address;
        return x.Equals(y);
    }

    private void HandleOffer(ReceivedPacket p, uint id, int off)
    {
        IncomingTransfer existing;
        lock (_lock) { _recv.TryGetValue(id, out existing); }
        // The sender re-offers every 700 ms, so a repeat offer from the same peer only gets the
        // current answer: PktAccept if accepted, PktSeen if seen, otherwise nothing. An offer
        // reusing the id from another endpoint is dropped.
        if (existing != null)
        {
            if (!SameEndpoint(existing.Info.RemoteEndPoint, p.Endpoint)) return;
            if (existing.isAccepted) { SendControl(PktAccept, id, p.Endpoint); return; }
            if (existing.isAborted) SendControl(PktSeen, id, p.Endpoint);
            return;
        }
        // Offer layout after the id: file count (2), then per file size (8), name length (2) and
        // UTF-8 name.
        int pos = off + 5;
        if (pos + 2 > p.Length) return;
        int count = FrameCodec.ReadUInt16(p.Data, pos);
        pos += 2;
        ConnectionInfo info = new ConnectionInfo { Id = id, ServerConfig = JobKind.Incoming, RemoteEndPoint = p.Endpoint, State = ConnectionState3.Pending, StartTime = DateTime.UtcNow };
        // Parsing stops early when fewer than 10 bytes remain for the next entry, so a short list
        // keeps the entries read so far. A name running past the end drops the whole offer.
        for (int i = 0; i < count && pos + 10 <= p.Length; i++)
        {
            long size = (long)FrameCodec.ReadUInt64(p.Data, pos);
            pos += 8;
            int nameLen = FrameCodec.ReadUInt16(p.Data, pos);
            pos += 2;
            if (pos + nameLen > p.Length) return;
            string name = Encoding.UTF8.GetString(p.Data, pos, nameLen);
            pos += nameLen;
            info.Peers.Add(new FileEntry { Name = SanitizeFileName(name), Size = size });
            info.BytesSent += size;
        }
        if (info.Peers.Count == 0) return;
        // Without an endpoint, the host name falls back to a fixed resolved string.
        info.Hostname = p.Endpoint != null ? p.Endpoint.Address.ToString() : StringDecoder2.ResolveString(1901961827);
        IncomingTransfer incoming = new IncomingTransfer { Info = info };
        lock (_lock) { _recv[id] = incoming; }
        // One-shot timer: after 5000 ms the offer is rejected, unless AbortIncoming or
        // AcceptIncoming has marked it or the job has already left the map.
        incoming.timer = new Timer(state =>
        {
            bool expire;
            lock (_lock) { expire = _recv.ContainsKey(id) && !incoming.isAborted; }
            if (expire) ExpireIncoming(id);
        }, null, 5000, Timeout.Infinite);
        // The incoming handler runs on the dispatch thread, which handles no further packets until
        // it returns.
        Action<ConnectionInfo> handler = _onIncoming;
        if (handler != null) handler(info);
    }

    private void OnOfferSeen(uint id)
    {
        OutgoingTransfer t;
        lock (_lock) { _send.TryGetValue(id, out t); }
        // isAccepted here only ends the sender's offer loop. The transfer starts when finishSignal
        // is set by OnAccepted.
        if (t != null) { t.isAccepted = true; t.acceptSignal.Set(); }
    }

    private void OnAccepted(uint id)
    {
        OutgoingTransfer t;
        lock (_lock) { _send.TryGetValue(id, out t); }
        // Setting both events lets SendThread leave either wait, whether or not a PktSeen arrived
        // first.
        if (t != null) { t.isAcceptReceived = true; t.isAccepted = true; t.acceptSignal.Set(); t.finishSignal.Set(); }
    }

    private void OnDeclined(uint id)
    {
        OutgoingTransfer t;
        lock (_lock) { _send.TryGetValue(id, out t); }
        // A reject sets isAborted, which SendThread turns into a Declined result at whichever wait
        // it is in.
        if (t != null) { t.isAborted = true; t.acceptSignal.Set(); t.finishSignal.Set(); }
    }

    private void HandleAck(ReceivedPacket p, uint id, int off)
    {
        // Ack layout after the id: file index (2) and the next chunk index the receiver expects
        // (4), that is, the count of chunks written in order.
        if (p.Length < off + 11) return;
        int fileIndex = FrameCodec.ReadUInt16(p.Data, off + 5);
        uint acked = FrameCodec.ReadUInt32(p.Data, off + 7);
        OutgoingTransfer t;
        lock (_lock) { _send.TryGetValue(id, out t); }
        if (t == null || !SameEndpoint(t.Endpoint, p.Endpoint)) return;
        lock (t.syncLock)
        {
            // Acks for another file or no higher than the current count are ignored, so late or
            // duplicated acks never move the window back.
            if (fileIndex == t.currentFileIndex && acked > t.readyChunks)
            {
                t.readyChunks = acked;
                t.chunkAckSignal.Set();
            }
        }
    }

    private void HandleData(ReceivedPacket p, uint id, int off)
    {
        if (p.Length < off + 13) return;
        IncomingTransfer t;
        lock (_lock) { _recv.TryGetValue(id, out t); }
        // Data is accepted only for a job the user accepted and only from the endpoint that made
        // the offer.
        if (t == null || !t.isAccepted || !SameEndpoint(t.Info.RemoteEndPoint, p.Endpoint)) return;
        int fileIndex = FrameCodec.ReadUInt16(p.Data, off + 5);
        uint offset = FrameCodec.ReadUInt32(p.Data, off + 7);
        int len = FrameCodec.ReadUInt16(p.Data, off + 11);
        if (off + 13 + len > p.Length) return;
        if (fileIndex != t.fileIndex)
        {
            // The sender is still on a file this side has finished, usually because the last ack
            // was lost. Acking that file's full chunk count lets it move on. For a 2500-byte file,
            // (2500 + 1199) / 1200 = 3.
            if (fileIndex < t.fileIndex)
            {
                long doneSize = t.Info.Peers[fileIndex].Size;
                SendAck(id, fileIndex, (uint)((doneSize + ChunkSize - 1L) / ChunkSize), t.Info.RemoteEndPoint);
                return;
            }
            // A chunk for a later file is dropped, and the current position is re-acked.
            SendAck(id, t.fileIndex, t.nextOffset, t.Info.RemoteEndPoint);
            return;
        }
        // A duplicate of a chunk already written: re-acking the position lets the sender's window
        // catch up.
        if (offset < t.nextOffset)
        {
            SendAck(id, t.fileIndex, t.nextOffset, t.Info.RemoteEndPoint);
            return;
        }
        if (offset == t.nextOffset)
        {
            if (!WriteBlock(t, fileIndex, p.Data, off + 13, len)) return;
            t.nextOffset++;
            byte[] block;
            // Blocks buffered earlier that now follow in sequence are written in order. With
            // nextOffset 5 and blocks 6 and 7 pending, writing 5 leaves nextOffset at 8.
            while (t.pendingBlocks.TryGetValue(t.nextOffset, out block))
            {
                t.pendingBlocks.Remove(t.nextOffset);
                if (!WriteBlock(t, fileIndex, block, 0, block.Length)) return;
                t.nextOffset++;
            }
            FileEntry entry = t.Info.Peers[fileIndex];
            bool complete = entry.Transferred >= entry.Size;
            // The ack goes out before FinishFile resets nextOffset to 0 for the next file, so it
            // carries the finished file's full count.
            SendAck(id, fileIndex, t.nextOffset, t.Info.RemoteEndPoint);
            if (complete) FinishFile(t);
            return;
        }
        // A chunk ahead of the gap is kept only if it falls within 256 chunks of nextOffset. With
        // nextOffset 5, chunk 260 is buffered and chunk 261 is dropped. The payload is copied out
        // of the packet buffer.
        if (offset < t.nextOffset + Window && !t.pendingBlocks.ContainsKey(offset))
        {
            byte[] copy = new byte[len];
            Buffer.BlockCopy(p.Data, off + 13, copy, 0, len);
            t.pendingBlocks[offset] = copy;
        }
        SendAck(id, t.fileIndex, t.nextOffset, t.Info.RemoteEndPoint);
    }

    /// <summary>
    /// On a write error the job fails and PktCancel goes to the sender. A false return tells
    /// callers to stop using the job.
    /// </summary>
    private bool WriteBlock(IncomingTransfer t, int fileIndex, byte[] data, int offset, int count)
    {
        try { t.stream.Write(data, offset, count); }
        catch (Exception ex)
        {
            FailIncoming(t, StringDecoder2.ResolveString(1902099567) + ex.Message);
            return false;
        }
        FileEntry entry = t.Info.Peers[fileIndex];
        entry.Transferred = entry.Transferred + count;
        entry.State = ConnectionState3.Transferring;
        t.Info.BytesReceived += count;
        // Updates the byte counts and rate after every block, so progress is reported per chunk
        // written.
        UpdateRate(t.Info, count);
        return true;
    }

    /// <summary>
    /// PktDone arrives up to three times, so only the first finds the job. The state check keeps a
    /// Failed or Completed result and its end time.
    /// </summary>
    private void HandleDone(uint id)
    {
        IncomingTransfer t;
        // Removing the job and reading it in one locked step means only one thread can close it.
        lock (_lock) { _recv.TryGetValue(id, out t); if (t != null) _recv.Remove(id); }
        if (t == null) return;
        t.Close();
        if (t.Info.State != ConnectionState3.Failed && t.Info.State != ConnectionState3.Completed)
        {
            t.Info.State = ConnectionState3.Completed;
            t.Info.EndTime = DateTime.UtcNow;
        }
        NotifyStatus(t.Info);
    }

    /// <summary>
    /// Unlike CancelTransfer, each side is ended only when the cancel came from that job's peer.
    /// </summary>
    private void HandleCancel(uint id, IPEndPoint from)
    {
        lock (_lock)
        {
            OutgoingTransfer session;
            if (_send.TryGetValue(id, out session) && SameEndpoint(session.Endpoint, from))
            {
                session.isCancelled = true;
                session.chunkAckSignal.Set();
                session.acceptSignal.Set();
                session.finishSignal.Set();
            }
            IncomingTransfer job;
            if (_recv.TryGetValue(id, out job) && SameEndpoint(job.Info.RemoteEndPoint, from))
            {
                job.Info.State = ConnectionState3.Cancelled;
                job.Info.EndTime = DateTime.UtcNow;
                job.Close();
                _recv.Remove(id);
                NotifyStatus(job.Info);
            }
        }
    }

    private void SendThread(OutgoingTransfer t)
    {
        t.Info.State = ConnectionState3.Waiting;
        NotifyStatus(t.Info);
        // Offers are sent every 700 ms, or sooner when acceptSignal is set, for at most 12
        // seconds.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(12000d);
        while (DateTime.UtcNow < deadline && !t.isCancelled && !t.isAccepted && !t.isAborted)
        {
            SendOffer(t);
            t.acceptSignal.WaitOne(700);
        }
        if (t.isCancelled) { FinishOutgoing(t, ConnectionState3.Cancelled, StringDecoder2.ResolveString(1902101053)); return; }
        if (t.isAborted) { FinishOutgoing(t, ConnectionState3.Declined, StringDecoder2.ResolveString(1902099854)); return; }
        if (!t.isAccepted) { FinishOutgoing(t, ConnectionState3.Failed, StringDecoder2.ResolveString(1902099877)); return; }
        // Clears any message before the wait for the answer.
        t.Info.Username = null;
        NotifyStatus(t.Info);
        // After the offer is seen, the receiver has up to 120 seconds to accept or reject before
        // the job fails.
        if (!t.finishSignal.WaitOne(120000))
        {
            if (t.isAborted) { FinishOutgoing(t, ConnectionState3.Declined, StringDecoder2.ResolveString(1902099854)); return; }
            if (t.isCancelled) { FinishOutgoing(t, ConnectionState3.Cancelled, StringDecoder2.ResolveString(1902101053)); return; }
            FinishOutgoing(t, ConnectionState3.Failed, StringDecoder2.ResolveString(1902099950));
            return;
        }
        // finishSignal is also set by a reject, so isAborted is checked again before the transfer
        // starts.
        if (t.isAborted) { FinishOutgoing(t, ConnectionState3.Declined, StringDecoder2.ResolveString(1902099854)); return; }
        t.Info.State = ConnectionState3.Transferring;
        t.Info.StartTime = DateTime.UtcNow;
        NotifyStatus(t.Info);
        StartChunkWorkers(t);
        try
        {
            for (int i = 0; i < t.filePaths.Count && !t.isCancelled; i++)
            {
                FileEntry entry = t.Info.Peers[i];
                entry.State = ConnectionState3.Transferring;
                if (!SendFile(t, i, t.filePaths[i], entry))
                {
                    // SendFile leaves an open error in Username, which becomes the failure
                    // message. Otherwise a fixed resolved message is used.
                    FinishOutgoing(t, ConnectionState3.Failed, t.Info.Username ?? StringDecoder2.ResolveString(1902099729));
                    return;
                }
                entry.State = ConnectionState3.Completed;
                NotifyStatus(t.Info);
            }
            if (t.isCancelled) { FinishOutgoing(t, ConnectionState3.Cancelled, StringDecoder2.ResolveString(1902101053)); return; }
            // PktDone is sent three times because datagrams can be lost and nothing acknowledges
            // it.
            for (int i = 0; i < 3; i++) SendControl(PktDone, t.Info.Id, t.Endpoint);
            FinishOutgoing(t, ConnectionState3.Completed, null);
        }
        finally { StopChunkWorkers(t); }
    }

    /// <summary>
    /// Sends one file with a go-back window: chunks from the last acked index up to 256 ahead are
    /// queued for the workers. When no ack arrives within 300 ms, sending restarts from the acked
    /// index. Returns false on open failure or cancel.
    /// </summary>
    private bool SendFile(OutgoingTransfer t, int fileIndex, string path, FileEntry entry)
    {
        FileStream fs;
        try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4800, FileOptions.SequentialScan); }
        catch (Exception ex)
        {
            t.Info.Username = StringDecoder2.ResolveString(1902099770) + ex.Message;
            return false;
        }
        using (fs)
        {
            long size = entry.Size;
            // A 2500-byte file gives 3 chunks. An empty file gives 0.
            uint chunkCount = size == 0L ? 0u : (uint)((size + ChunkSize - 1L) / ChunkSize);
            // readyChunks is reset together with currentFileIndex under syncLock, so HandleAck
            // measures acks against the new file.
            lock (t.syncLock) { t.currentFileIndex = fileIndex; t.readyChunks = 0u; }
            uint next = 0u;
            // An empty file still sends one zero-length chunk for chunk 0, which lets the receiver
            // complete and close that file.
            if (chunkCount == 0u)
            {
                Interlocked.Increment(ref t.pendingChunks);
                t.chunkQueue.Enqueue(new ChunkRequest { Offset = 0u, FileIndex = fileIndex, Data = RentBuffer(t), Length = 0 });
                t.chunkSignal.Set();
            }
            while (true)
            {
                uint acked;
                lock (t.syncLock) { acked = t.readyChunks; }
                if (t.isCancelled) return false;
                if (acked >= chunkCount) break;
                // The window is capped at the file's chunk count. With acked 10 and 100 chunks,
                // chunks up to 99 are queued. With 1000 chunks, chunks up to 265 are queued.
                uint windowEnd = acked + Window;
                if (windowEnd > chunkCount) windowEnd = chunkCount;
                if (next < acked) next = acked;
                while (next < windowEnd && !t.isCancelled)
                {
                    byte[] buf = RentBuffer(t);
                    int read = ReadChunk(fs, next, buf);
                    Interlocked.Increment(ref t.pendingChunks);
                    t.chunkQueue.Enqueue(new ChunkRequest { Offset = next, FileIndex = fileIndex, Data = buf, Length = read });
                    t.chunkSignal.Set();
                    next++;
                }
                // On timeout, next drops back to the acked count, and the next pass resends every
                // unacked chunk in the window.
                if (!t.chunkAckSignal.WaitOne(300))
                {
                    lock (t.syncLock) { next = t.readyChunks; }
                    continue;
                }
                long done;
                // The last chunk may be short, so progress is capped at the file size. With
                // readyChunks 3 and a size of 2500 bytes, min(3600, 2500) = 2500.
                lock (t.syncLock) { done = Math.Min(t.readyChunks * (long)ChunkSize, size); }
                long delta = done - entry.Transferred;
                if (delta > 0L)
                {
                    entry.Transferred = done;
                    t.Info.BytesReceived += delta;
                    UpdateRate(t.Info, delta);
                }
            }
            while (t.pendingChunks > 0 && !t.isCancelled) Thread.Sleep(1);
            // Adds whatever progress the ack loop did not count, without letting it exceed the job
            // total.
            t.Info.BytesReceived = Math.Min(t.Info.BytesSent, t.Info.BytesReceived + Math.Max(0L, size - entry.Transferred));
            entry.Transferred = size;
            return true;
        }
    }

    private static int ReadChunk(FileStream fs, uint chunk, byte[] buf)
    {
        // Seeks only when the stream is not already at the chunk, so sequential reads skip the
        // seek. Chunk 2 starts at byte 2400. In a 2500-byte file it reads 100 bytes, and that
        // length is returned.
        long pos = chunk * (long)ChunkSize;
        if (fs.Position != pos) fs.Seek(pos, SeekOrigin.Begin);
        int total = 0;
        while (total < buf.Length)
        {
            int n = fs.Read(buf, total, buf.Length - total);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Builds the offer in the layout HandleOffer parses, with integers written most significant
    /// byte first.
    /// </summary>
    private void SendOffer(OutgoingTransfer t)
    {
        MemoryStream ms = new MemoryStream();
        ms.WriteByte(PktOffer);
        WriteUInt32BE(ms, t.Info.Id);
        WriteUInt16BE(ms, (ushort)t.Info.Peers.Count);
        foreach (FileEntry f in t.Info.Peers)
        {
            WriteUInt64BE(ms, (ulong)f.Size);
            byte[] name = Encoding.UTF8.GetBytes(f.Name);
            WriteUInt16BE(ms, (ushort)name.Length);
            ms.Write(name, 0, name.Length);
        }
        SendRaw(ms.ToArray(), t.Endpoint);
    }

    private void SendChunk(OutgoingTransfer t, int fileIndex, uint offset, byte[] data, int length)
    {
        // The payload is copied into the packet before encryption, so the pooled source buffer
        // stays plain and can be reused.
        byte[] pkt = new byte[13 + length];
        pkt[0] = PktData;
        FrameCodec.WriteUInt32(pkt, 1, t.Info.Id);
        FrameCodec.WriteUInt16(pkt, 5, (ushort)fileIndex);
        FrameCodec.WriteUInt32(pkt, 7, offset);
        FrameCodec.WriteUInt16(pkt, 11, (ushort)length);
        Buffer.BlockCopy(data, 0, pkt, 13, length);
        // Zero-length payloads skip the cipher, as DecryptPacket does on receipt.
        if (EncryptionKey != null && length > 0)
            PayloadCipher.ApplyKeystream(EncryptionKey, PayloadCipher.BuildHeader(SessionId, t.Info.Id, (ushort)fileIndex, offset), pkt, 13, length);
        SendRaw(pkt, t.Endpoint);
    }

    /// <summary>
    /// nextOffset is a chunk index: the count of chunks written in order for fileIndex.
    /// </summary>
    private void SendAck(uint id, int fileIndex, uint nextOffset, IPEndPoint to)
    {
        byte[] pkt = new byte[11];
        pkt[0] = PktAck;
        FrameCodec.WriteUInt32(pkt, 1, id);
        FrameCodec.WriteUInt16(pkt, 5, (ushort)fileIndex);
        FrameCodec.WriteUInt32(pkt, 7, nextOffset);
        SendRaw(pkt, to);
    }

    private void SendControl(byte type, uint id, IPEndPoint to)
    {
        byte[] pkt = new byte[5];
        pkt[0] = type;
        FrameCodec.WriteUInt32(pkt, 1, id);
        SendRaw(pkt, to);
    }

    private void SendRaw(byte[] data, IPEndPoint to)
    {
        Action<byte[], IPEndPoint> send = SendHandler;
        // Packets to a null endpoint, or with no handler set, are dropped. Send errors are
        // swallowed, and the retry timers make up for lost packets.
        if (send != null && to != null)
        {
            try { send(data, to); } catch { }
        }
    }

    private void StartChunkWorkers(OutgoingTransfer t)
    {
        // Each outgoing transfer has its own four workers, so its chunks can go out in parallel
        // and out of order.
        t.isStopping = false;
        t.workerThreads = new Thread[4];
        for (int i = 0; i < 4; i++)
        {
            t.workerThreads[i] = new Thread(() => ChunkWorkerLoop(t)) { IsBackground = true, Name = StringDecoder2.ResolveString(1902099803) + t.Info.Id + StringDecoder2.ResolveString(1901952035) + i };
            t.workerThreads[i].Start();
        }
    }

    private void StopChunkWorkers(OutgoingTransfer t)
    {
        t.isStopping = true;
        t.chunkSignal.Set();
        Thread[] threads = t.workerThreads;
        if (threads != null)
        {
            foreach (Thread th in threads)
            {
                // chunkSignal is an auto-reset event that wakes one waiter at a time, so it is set
                // again before each join. Each join waits at most 500 ms.
                try { t.chunkSignal.Set(); th.Join(500); } catch { }
            }
        }
        t.workerThreads = null;
    }

    private void ChunkWorkerLoop(OutgoingTransfer t)
    {
        while (!t.isStopping)
        {
            ChunkRequest req;
            if (t.chunkQueue.TryDequeue(out req))
            {
                // A failed send is not retried here. The sender's ack timeout resends the chunk.
                // The buffer is returned and pendingChunks decremented either way, which SendFile
                // waits on.
                try { SendChunk(t, req.FileIndex, req.Offset, req.Data, req.Length); } catch { }
                ReturnBuffer(t, req.Data);
                Interlocked.Decrement(ref t.pendingChunks);
            }
            else t.chunkSignal.WaitOne(5);
        }
    }

    private byte[] RentBuffer(OutgoingTransfer t)
    {
        byte[] buf;
        if (t.bufferPool.TryDequeue(out buf)) return buf;
        return new byte[ChunkSize];
    }

    private void ReturnBuffer(OutgoingTransfer t, byte[] buf)
    {
        // Only full-size buffers go back, and the pool stops taking buffers at about 512.
        if (buf != null && buf.Length == ChunkSize && t.bufferPool.Count < 512) t.bufferPool.Enqueue(buf);
    }

    private void OpenFirstFile(IncomingTransfer t)
    {
        t.fileIndex = 0;
        t.nextOffset = 0u;
        OpenFile(t, 0);
    }

    private void OpenFile(IncomingTransfer t, int index)
    {
        // A null stream after this call means no file is open, because the index was past the list
        // or the create failed.
        t.stream = null;
        if (index >= t.Info.Peers.Count) return;
        string name = SanitizeFileName(t.Info.Peers[index].Name);
        // Files are created inside the save folder chosen at accept, under a cleaned name, with a
        // numbered variant when the name is taken.
        string path = UniquePath(t.Info.Note, name);
        t.currentPath = path;
        // CreateNew fails instead of overwriting, if a file appears at the path after UniquePath
        // checked it.
        try { t.stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4800); }
        catch (Exception ex) { FailIncoming(t, StringDecoder2.ResolveString(1902099811) + ex.Message); }
    }

    private void FinishFile(IncomingTransfer t)
    {
        t.Info.Peers[t.fileIndex].State = ConnectionState3.Completed;
        try { if (t.stream != null) t.stream.Close(); } catch { }
        // Writes a small companion file next to each finished file, named after it.
        WriteMarker(t.currentPath);
        t.fileIndex++;
        t.nextOffset = 0u;
        // Buffered blocks are keyed only by chunk index, so they are cleared before the next file
        // restarts from chunk 0.
        t.pendingBlocks.Clear();
        if (t.fileIndex < t.Info.Peers.Count)
        {
            OpenFile(t, t.fileIndex);
            return;
        }
        t.Info.State = ConnectionState3.Completed;
        t.Info.EndTime = DateTime.UtcNow;
        t.Close();
        lock (_lock) { _recv.Remove(t.Info.Id); }
    }

    /// <summary>
    /// Keeps only the final path segment after either slash kind, replaces invalid characters and
    /// colons with '_', and trims spaces and dots. An empty result gets a fixed resolved name. A
    /// stem matching a listed name, compared in upper case, gets a prefix. Names are cut to 200
    /// characters.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrEmpty(name)) return StringDecoder2.ResolveString(1902092930);
        string result = name.Replace('\\', '/');
        int slash = result.LastIndexOf('/');
        if (slash >= 0) result = result.Substring(slash + 1);
        result = Path.GetFileName(result);
        foreach (char c in Path.GetInvalidFileNameChars()) result = result.Replace(c, '_');
        result = result.Replace(':', '_').Trim().Trim(new char[] { '.' });
        if (result.Length == 0) return StringDecoder2.ResolveString(1902092930);
        string stem = Path.GetFileNameWithoutExtension(result).ToUpperInvariant();
        string[] reserved = new string[]
        {
            StringDecoder2.ResolveString(1902092951), StringDecoder2.ResolveString(1902092973), StringDecoder2.ResolveString(1902092987),
            StringDecoder2.ResolveString(1902092977), StringDecoder2.ResolveString(1902093007), StringDecoder2.ResolveString(1902092996),
            StringDecoder2.ResolveString(1902093009), StringDecoder2.ResolveString(1902093038), StringDecoder2.ResolveString(1902093051),
            StringDecoder2.ResolveString(1902093040), StringDecoder2.ResolveString(1902092813)
        };
        foreach (string r in reserved)
        {
            if (stem == r)
            {
                result = StringDecoder2.ResolveString(1901975329) + result;
                break;
            }
        }
        if (result.Length > 200) result = result.Substring(0, 200);
        return result;
    }

    /// <summary>
    /// Returns the plain path when free. Otherwise it tries numbered variants 1 to 9999 around the
    /// stem, and after those it uses a GUID-based variant without checking.
    /// </summary>
    private static string UniquePath(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        if (!File.Exists(path)) return path;
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        for (int i = 1; i < 10000; i++)
        {
            string candidate = Path.Combine(dir, stem + StringDecoder2.ResolveString(1901961846) + i + StringDecoder2.ResolveString(1901982739) + ext);
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, stem + StringDecoder2.ResolveString(1901975329) + Guid.NewGuid().ToString(StringDecoder2.ResolveString(1901960687)) + ext);
    }

    private static void WriteMarker(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.WriteAllText(path + StringDecoder2.ResolveString(1902092826), StringDecoder2.ResolveString(1902092835)); } catch { }
    }

    private void UpdateRate(ConnectionInfo info, long bytes)
    {
        DateTime now = DateTime.UtcNow;
        if (info.StartTime == default(DateTime)) info.StartTime = now;
        double seconds = (now - info.StartTime).TotalSeconds;
        // Stores a rate in bytes per second since StartTime. 6,000,000 bytes over 4 s gives
        // 1,500,000. Very small intervals are skipped to avoid a huge value.
        if (seconds > 0.001) info.Latency = info.BytesReceived / seconds;
    }

    private void FinishOutgoing(OutgoingTransfer t, ConnectionState3 state, string message)
    {
        t.Info.State = state;
        t.Info.Username = message;
        t.Info.EndTime = DateTime.UtcNow;
        // After removal, later acks, seen, accept or cancel packets for this id find no job and
        // are ignored.
        lock (_lock) { _send.Remove(t.Info.Id); }
        NotifyStatus(t.Info);
    }

    private void FailIncoming(IncomingTransfer t, string message)
    {
        t.Info.State = ConnectionState3.Failed;
        t.Info.Username = message;
        t.Info.EndTime = DateTime.UtcNow;
        t.Close();
        lock (_lock) { _recv.Remove(t.Info.Id); }
        // Tells the sender to stop. Its HandleCancel accepts the cancel because it comes from the
        // job's peer.
        SendControl(PktCancel, t.Info.Id, t.Info.RemoteEndPoint);
        NotifyStatus(t.Info);
    }

    private void NotifyStatus(ConnectionInfo info)
    {
        Action<ConnectionInfo> handler = _onStatus;
        if (handler != null)
        {
            // Handler exceptions are swallowed so a faulty subscriber cannot stop a transfer or a
            // worker thread.
            try { handler(info); } catch { }
        }
    }

    /// <summary>
    /// These three helpers write an integer with its most significant byte first. 0x01020304
    /// becomes 01 02 03 04.
    /// </summary>
    private static void WriteUInt16BE(MemoryStream ms, ushort v)
    {
        ms.WriteByte((byte)(v >> 8));
        ms.WriteByte((byte)v);
    }

    private static void WriteUInt32BE(MemoryStream ms, uint v)
    {
        for (int shift = 24; shift >= 0; shift -= 8) ms.WriteByte((byte)(v >> shift));
    }

    private static void WriteUInt64BE(MemoryStream ms, ulong v)
    {
        for (int shift = 56; shift >= 0; shift -= 8) ms.WriteByte((byte)(v >> shift));
    }

    /// <summary>
    /// Receive-side state for one offer. It is created on offer and removed on expiry, cancel,
    /// failure, done or after the last file.
    /// </summary>
    private sealed class IncomingTransfer
    {
        public ConnectionInfo Info;
        /// <summary>
        /// Set once the offer is seen or accepted. It blocks the expiry timer and makes repeat
        /// offers get a PktSeen reply.
        /// </summary>
        public volatile bool isAborted;
        public volatile bool isAccepted;
        public int fileIndex;
        /// <summary>
        /// Next chunk index expected for the current file. It also serves as the count of chunks
        /// written in order.
        /// </summary>
        public uint nextOffset;
        public FileStream stream;
        public string currentPath;
        public Timer timer;
        public readonly Dictionary<uint, byte[]> pendingBlocks = new Dictionary<uint, byte[]>();

        /// <summary>
        /// Can be called more than once. It closes the stream and disposes the timer, swallowing
        /// their errors.
        /// </summary>
        public void Close()
        {
            try { if (stream != null) stream.Close(); } catch { }
            try { if (timer != null) timer.Dispose(); } catch { }
            stream = null;
        }
    }

    /// <summary>
    /// Send-side state for one job, shared by its SendThread, its chunk workers and the dispatch
    /// thread.
    /// </summary>
    private sealed class OutgoingTransfer
    {
        public ConnectionInfo Info;
        public IPEndPoint Endpoint;
        /// <summary>
        /// Set by PktSeen or PktAccept. It only ends the offer loop.
        /// </summary>
        public volatile bool isAccepted;
        public volatile bool isAcceptReceived;
        public volatile bool isAborted;
        public volatile bool isCancelled;
        public int currentFileIndex;
        /// <summary>
        /// Chunks of currentFileIndex that the peer has acknowledged in order. Both fields are read
        /// and written under syncLock.
        /// </summary>
        public uint readyChunks;
        public Thread[] workerThreads;
        public volatile bool isStopping;
        /// <summary>
        /// Chunks queued but not yet sent, changed with Interlocked. SendFile waits for it to reach
        /// zero.
        /// </summary>
        public int pendingChunks;
        public readonly List<string> filePaths = new List<string>();
        public readonly AutoResetEvent acceptSignal = new AutoResetEvent(false);
        public readonly AutoResetEvent finishSignal = new AutoResetEvent(false);
        public readonly AutoResetEvent chunkAckSignal = new AutoResetEvent(false);
        public readonly object syncLock = new object();
        public readonly ConcurrentQueue<ChunkRequest> chunkQueue = new ConcurrentQueue<ChunkRequest>();
        public readonly AutoResetEvent chunkSignal = new AutoResetEvent(false);
        public readonly ConcurrentQueue<byte[]> bufferPool = new ConcurrentQueue<byte[]>();
    }

    /// <summary>
    /// A queued chunk: chunk index, file index, a pooled buffer, and how many of its bytes are
    /// valid.
    /// </summary>
    private struct ChunkRequest
    {
        public uint Offset;
        public int FileIndex;
        public byte[] Data;
        public int Length;
    }

    private struct ReceivedPacket
    {
        public byte[] Data;
        public int Length;
        public IPEndPoint Endpoint;
    }
}

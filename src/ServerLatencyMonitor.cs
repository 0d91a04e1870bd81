/*
 * Gathers per-server traffic speeds and ping times, turns them into statistics records at a
 * configured interval, and keeps those records in a JSON file. RecordUpload, RecordDownload and
 * RecordReply feed running counters and sample lists; a one-second timer turns the counters into
 * KB/s samples; the collection timer builds one StatisticsRecord per configured server, optionally
 * pings it, then saves all records and rebuilds PendingRecords. Start must run with an AppContext
 * first, since configuration and the server list come from it; the single instance comes from
 * GetInstance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using JalraVia.Model;
using Newtonsoft.Json;

public sealed class ServerLatencyMonitor : IDisposable
{
    public static string StatisticsFilePath;
    private Timer statisticsTimer;
    private Timer trafficTimer;
    private AppContext context;
    /// <summary>
    /// Created in the static constructor before StatisticsFilePath is set; the private constructor
    /// does not read that path.
    /// </summary>
    private static readonly ServerLatencyMonitor instance;
    private Dictionary<string, List<StatisticsRecord>> records;
    private Dictionary<string, List<StatisticsRecord>> pendingRecords;

    static ServerLatencyMonitor()
    {
        instance = new ServerLatencyMonitor();
        StatisticsFilePath = EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984257));
    }

    /// <summary>
    /// Sample lists per server key for the current collection window; ClearSamples drops the
    /// dictionary entries after each collection, and new samples go into fresh lists.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<int>> replyTimes = new ConcurrentDictionary<string, List<int>>();
    private readonly ConcurrentDictionary<string, List<int>> uploadSpeeds = new ConcurrentDictionary<string, List<int>>();
    private readonly ConcurrentDictionary<string, List<int>> downloadSpeeds = new ConcurrentDictionary<string, List<int>>();
    /// <summary>
    /// Cumulative byte totals per server key; they are not cleared, and SampleTraffic works from
    /// their differences.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrafficCounter> trafficCounters = new ConcurrentDictionary<string, TrafficCounter>();
    private readonly TimeSpan timerDelay = TimeSpan.FromSeconds(1.0);
    private readonly TimeSpan retryDelay = TimeSpan.FromMinutes(2.0);
    private readonly TimeSpan trafficSampleInterval = TimeSpan.FromSeconds(1.0);

    private ServerLatencyMonitor()
    {
        SetRecords(new Dictionary<string, List<StatisticsRecord>>());
    }

    private int GetRepeatCount()
    {
        return GetConfiguration().RepeatTimesNum;
    }

    private TimeSpan GetCollectionInterval()
    {
        return TimeSpan.FromMinutes(GetConfiguration().DataCollectionMinutes);
    }

    private StatisticsStrategyConfiguration GetConfiguration()
    {
        return context.GetStatisticsStrategyConfiguration();
    }

    public static ServerLatencyMonitor GetInstance()
    {
        return instance;
    }

    public Dictionary<string, List<StatisticsRecord>> Records()
    {
        return records;
    }

    private void SetRecords(Dictionary<string, List<StatisticsRecord>> value)
    {
        records = value;
    }

    public Dictionary<string, List<StatisticsRecord>> PendingRecords()
    {
        return pendingRecords;
    }

    private void SetPendingRecords(Dictionary<string, List<StatisticsRecord>> value)
    {
        pendingRecords = value;
    }

    internal void Start(AppContext appContext)
    {
        context = appContext;
        // Samples from before this call are discarded so the new window starts without old data.
        ClearSamples();
        try
        {
            if (GetConfiguration().StatisticsEnabled)
            {
                // The collection timer is set up before LoadRecords because a load failure
                // reschedules statisticsTimer and needs it to exist.
                StartTimer(ref statisticsTimer, new TimerCallback(OnCollect), GetCollectionInterval());
                LoadRecords();
                StartTimer(ref trafficTimer, new TimerCallback(SampleTraffic), trafficSampleInterval);
            }
            else
            {
                // Cleared after disposal, so turning statistics on again makes new timers.
                statisticsTimer?.Dispose();
                statisticsTimer = null;
                trafficTimer?.Dispose();
                trafficTimer = null;
            }
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    /// <summary>
    /// A timer already present is rescheduled with Change rather than replaced, so calling Start
    /// again with statistics on keeps one timer of each kind.
    /// </summary>
    private void StartTimer(ref Timer timer, TimerCallback callback, TimeSpan period)
    {
        Timer existing = timer;
        if (existing == null)
        {
            timer = new Timer(callback, null, timerDelay, period);
        }
        else
        {
            existing.Change(timerDelay, period);
        }
    }

    private void SampleTraffic(object state)
    {
        foreach (KeyValuePair<string, TrafficCounter> entry in trafficCounters)
        {
            string key = entry.Key;
            // Bytes since the previous sample; 10,240 uploaded bytes over the one-second interval
            // become 10 KB/s.
            entry.Value.TakeDelta(out long uploadDelta, out long downloadDelta);
            int uploadSpeed = ToKilobytesPerSecond(uploadDelta, trafficSampleInterval.TotalSeconds);
            int downloadSpeed = ToKilobytesPerSecond(downloadDelta, trafficSampleInterval.TotalSeconds);
            List<int> uploads = uploadSpeeds.GetOrAdd(key, (string _) => new List<int>());
            List<int> downloads = downloadSpeeds.GetOrAdd(key, (string _) => new List<int>());
            uploads.Add(uploadSpeed);
            downloads.Add(downloadSpeed);
            // The highest sample this key has in the current window is written to the context.
            if (context != null)
            {
                context.maxUpload = uploads.Max();
                context.maxDownload = downloads.Max();
            }
        }
    }

    private void ClearSamples()
    {
        uploadSpeeds.Clear();
        downloadSpeeds.Clear();
        replyTimes.Clear();
    }

    private void OnCollect(object state)
    {
        CollectStatistics();
        // Clearing removes the entries but leaves the List objects intact, so records built from
        // them keep their data while new samples start new lists.
        ClearSamples();
    }

    private void CollectStatistics()
    {
        Dictionary<string, StatisticsRecord> collected = new Dictionary<string, StatisticsRecord>();
        PingBatch batch = new PingBatch();
        // PendingCount starts at the number of servers and drops once per completed pinger; the
        // call that brings it to zero saves. With no servers and pinging on, nothing decrements
        // it, so that round saves nothing.
        batch.PendingCount = context.GetConfigs().configs.Count;
        foreach (Server server in context.GetConfigs().configs)
        {
            string key = server.GetUniqueKey();
            List<int> uploads = null, downloads = null, replies = null;
            uploadSpeeds.TryGetValue(key, out uploads);
            downloadSpeeds.TryGetValue(key, out downloads);
            replyTimes.TryGetValue(key, out replies);
            StatisticsRecord record = new StatisticsRecord(key, uploads, downloads, replies);
            if (collected.ContainsKey(key))
            {
                collected[key] = record;
            }
            else
            {
                collected.Add(key, record);
            }
            if (GetConfiguration().Ping)
            {
                // With pinging on, the record is appended in OnPingCompleted once reply times are
                // known.
                ServerPinger pinger = new ServerPinger(server, GetRepeatCount());
                pinger.Completed += OnPingCompleted;
                pinger.Start(new PingJob { Batch = batch, Record = record });
            }
            else if (!record.IsEmptyData())
            {
                AppendRecord(key, record);
            }
        }
        // Without pinging every record is already appended, so saving and filtering run here
        // directly.
        if (!GetConfiguration().Ping)
        {
            SaveRecords();
            FilterPendingRecords();
        }
    }

    private void OnPingCompleted(object sender, ServerPinger.PingResultEventArgs args)
    {
        PingJob job = (PingJob)args.State;
        PingBatch batch = job.Batch;
        Server server = args.Server;
        StatisticsRecord record = job.Record;
        // args.Error is not checked: a failed or partial ping round still sets whatever reply
        // times it has and still counts toward the batch.
        record.SetResponse(args.ReplyTimes);
        if (!record.IsEmptyData())
        {
            AppendRecord(server.GetUniqueKey(), record);
        }
        // Decrement is atomic, so with three servers exactly one completion sees the count go from
        // 1 to 0 and writes the file.
        if (Interlocked.Decrement(ref batch.PendingCount) == 0)
        {
            SaveRecords();
            FilterPendingRecords();
        }
    }

    private void AppendRecord(string key, StatisticsRecord record)
    {
        try
        {
            List<StatisticsRecord> list;
            // The lock covers finding or creating the key's list; Add runs after it is released.
            lock (Records())
            {
                if (!Records().TryGetValue(key, out list))
                {
                    list = new List<StatisticsRecord>();
                    Records()[key] = list;
                }
            }
            list.Add(record);
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    private void SaveRecords()
    {
        // An empty dictionary is never written, so the file is not overwritten with an empty
        // record set.
        if (Records().Count == 0)
        {
            return;
        }
        try
        {
            // The whole dictionary is rewritten on each save; only IOException is caught here.
            string text = JsonConvert.SerializeObject(Records(), Newtonsoft.Json.Formatting.None);
            ProgramHelpers.WriteHiddenFile(StatisticsFilePath, text);
        }
        catch (IOException ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    private void FilterPendingRecords()
    {
        try
        {
            if (Records() == null)
            {
                return;
            }
            if (PendingRecords() == null)
            {
                SetPendingRecords(new Dictionary<string, List<StatisticsRecord>>());
            }
            foreach (KeyValuePair<string, List<StatisticsRecord>> entry in Records())
            {
                string key = entry.Key;
                List<StatisticsRecord> matching = entry.Value.FindAll(delegate (StatisticsRecord record)
                {
                    // With ByHourOfDay on, only records whose Timestamp hour equals the current
                    // local hour stay; at 14:30 a record stamped 14:05 on any day is kept and one
                    // stamped 13:59 is dropped.
                    if (GetConfiguration().ByHourOfDay)
                    {
                        DateTime timestamp = record.Timestamp;
                        int hour = timestamp.Hour;
                        if (!hour.Equals(DateTime.Now.Hour))
                        {
                            return false;
                        }
                    }
                    return true;
                });
                PendingRecords()[key] = matching;
            }
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    private void LoadRecords()
    {
        try
        {
            string path = StatisticsFilePath;
            // A missing file is created empty first, so the read below finds a file.
            if (!File.Exists(path))
            {
                using (File.Create(path))
                {
                }
            }
            string json = File.ReadAllText(path);
            // Empty text deserializes to null, so the ?? keeps the current dictionary instead of
            // setting records to null.
            SetRecords(JsonConvert.DeserializeObject<Dictionary<string, List<StatisticsRecord>>>(json) ?? Records());
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
            Console.WriteLine(string.Format(StringDecoder2.ResolveString(1901984290), retryDelay.TotalMinutes));
            // After a failure the next collection is pushed back two minutes, then follows the
            // normal interval.
            statisticsTimer.Change(retryDelay, GetCollectionInterval());
        }
    }

    private static int ToKilobytesPerSecond(long bytes, double seconds)
    {
        // The rate is truncated to an int before dividing by 1024, so 1,500 bytes in one second
        // yields 1 and anything under 1,024 yields 0.
        return (int)((double)bytes / seconds) / 1024;
    }

    public void Dispose()
    {
        statisticsTimer?.Dispose();
        trafficTimer?.Dispose();
    }

    public void RecordReply(Server server, int replyTime)
    {
        replyTimes.GetOrAdd(server.GetUniqueKey(), (string _) => new List<int>()).Add(replyTime);
    }

    /// <summary>
    /// The add factory makes a counter that already holds the first bytes; later calls add to the
    /// existing counter.
    /// </summary>
    public void RecordUpload(Server server, long bytes)
    {
        trafficCounters.AddOrUpdate(server.GetUniqueKey(), (string _) =>
        {
            TrafficCounter counter = new TrafficCounter();
            counter.AddUpload(bytes);
            return counter;
        }, (string _, TrafficCounter counter) =>
        {
            counter.AddUpload(bytes);
            return counter;
        });
    }

    public void RecordDownload(Server server, long bytes)
    {
        trafficCounters.AddOrUpdate(server.GetUniqueKey(), (string _) =>
        {
            TrafficCounter counter = new TrafficCounter();
            counter.AddDownload(bytes);
            return counter;
        }, (string _, TrafficCounter counter) =>
        {
            counter.AddDownload(bytes);
            return counter;
        });
    }

    private sealed class PingBatch
    {
        public int PendingCount;
    }

    private sealed class PingJob
    {
        public PingBatch Batch;
        public StatisticsRecord Record;
    }

    private sealed class TrafficCounter
    {
        /// <summary>
        /// uploaded and downloaded are running totals; the last fields hold the totals seen at the
        /// previous TakeDelta.
        /// </summary>
        private long uploaded;
        private long lastUploaded;
        private long downloaded;
        private long lastDownloaded;

        public void AddUpload(long bytes)
        {
            Interlocked.Add(ref uploaded, bytes);
        }

        public void AddDownload(long bytes)
        {
            Interlocked.Add(ref downloaded, bytes);
        }

        public void TakeDelta(out long uploadDelta, out long downloadDelta)
        {
            long currentUpload = Interlocked.Read(ref uploaded);
            // Exchange stores the current total and returns the old one in one step; with 5,000
            // uploaded and 3,000 last, the delta is 2,000 and last becomes 5,000.
            long previousUpload = Interlocked.Exchange(ref lastUploaded, currentUpload);
            uploadDelta = currentUpload - previousUpload;
            long currentDownload = Interlocked.Read(ref downloaded);
            long previousDownload = Interlocked.Exchange(ref lastDownloaded, currentDownload);
            downloadDelta = currentDownload - previousDownload;
        }
    }

    /// <summary>
    /// Sends a short series of pings to one server, one at a time, and raises Completed with the
    /// reply times, where a null entry is a ping that did not succeed.
    /// </summary>
    private sealed class ServerPinger
    {
        public EventHandler<PingResultEventArgs> Completed;
        private readonly Server target;
        /// <summary>
        /// Pings still to send after the first; the first goes out from Start without decrementing,
        /// so repeatCount 3 gives four pings: 3 to 2, 2 to 1, 1 to 0, and the fourth reply
        /// completes.
        /// </summary>
        private int remainingPings;
        private IPAddress address;
        private readonly Ping ping;
        private readonly List<int?> replies;

        public ServerPinger(Server server, int repeatCount)
        {
            target = server;
            remainingPings = repeatCount;
            replies = new List<int?>(repeatCount);
            ping = new Ping();
            ping.PingCompleted += OnPingReply;
        }

        /// <summary>
        /// Shared by all pingers: once a server key has a finished list, later Start calls hand
        /// back that same list instead of pinging again, and nothing in this class removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<int?>> cachedReplies = new ConcurrentDictionary<string, List<int?>>();
        private static readonly ConcurrentDictionary<string, IPAddress> resolvedAddresses = new ConcurrentDictionary<string, IPAddress>();
        private static readonly Random random = new Random();
        /// <summary>
        /// System.Random does not support concurrent use, and pingers schedule from several tasks,
        /// so each Next call takes this lock.
        /// </summary>
        private static readonly object randomLock = new object();

        public void Start(object state)
        {
            object userState = state;
            // A server with no host name completes at once with an error and an empty reply list.
            if (string.IsNullOrEmpty(target.server))
            {
                RaiseCompleted(new Exception(StringDecoder2.ResolveString(1901984451)), userState);
                return;
            }
            if (cachedReplies.TryGetValue(target.GetUniqueKey(), out var cached))
            {
                RaiseCompleted(null, userState, cached);
                return;
            }
            Task.Factory.StartNew(() => SendPing(0, userState));
        }

        private void SendPing(int delay, object state)
        {
            try
            {
                if (address == null)
                {
                    // The first IPv4 or IPv6 address is used; if there is none, First throws and
                    // the catch below completes the pinger with an error.
                    address = resolvedAddresses.GetOrAdd(target.server, (string host) =>
                        Dns.GetHostAddresses(host).First((IPAddress candidate) => candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6));
                }
                if (delay > 0)
                {
                    Thread.Sleep(delay);
                }
                // Each ping waits up to 500 ms, and its reply arrives in OnPingReply carrying the
                // same state.
                ping.SendAsync(address, 500, state);
            }
            catch (Exception ex)
            {
                Logger.LogInfo(StringDecoder2.ResolveString(1901984470) + target.GetFormattedName());
                Logger.LogSocketException(ex);
                RaiseCompleted(ex, state);
            }
        }

        private void OnPingReply(object sender, PingCompletedEventArgs args)
        {
            try
            {
                int? value = null;
                if (args.Reply.Status == IPStatus.Success)
                {
                    value = (int)args.Reply.RoundtripTime;
                }
                // A timeout or other non-success status is stored as null so the list keeps one
                // entry per ping sent.
                replies.Add(value);
                ScheduleNext(args.UserState);
            }
            catch (Exception ex)
            {
                Logger.LogInfo(StringDecoder2.ResolveString(1901984470) + target.GetFormattedName());
                Logger.LogSocketException(ex);
                RaiseCompleted(ex, args.UserState);
            }
        }

        private void ScheduleNext(object state)
        {
            object userState = state;
            if (remainingPings > 0)
            {
                remainingPings--;
                int delay;
                lock (randomLock)
                {
                    // Successive pings are spaced 500 to 999 ms apart.
                    delay = 500 + random.Next(500);
                }
                Task.Factory.StartNew(delegate
                {
                    SendPing(delay, userState);
                });
            }
            else
            {
                cachedReplies[target.GetUniqueKey()] = replies;
                RaiseCompleted(null, userState);
            }
        }

        private void RaiseCompleted(Exception error, object state)
        {
            Completed?.Invoke(this, new PingResultEventArgs
            {
                Error = error,
                Server = target,
                ReplyTimes = replies,
                State = state
            });
        }

        private void RaiseCompleted(Exception error, object state, List<int?> replyList)
        {
            Completed?.Invoke(this, new PingResultEventArgs
            {
                Error = error,
                Server = target,
                ReplyTimes = replyList,
                State = state
            });
        }

        public sealed class PingResultEventArgs : EventArgs
        {
            public Exception Error;
            public Server Server;
            public List<int?> ReplyTimes;
            public object State;
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

#nullable disable

internal sealed partial class UsageReporter2
{
    private readonly Action<bool> _onDisconnect;
    private readonly Action _onSignOut;
    private readonly Action<ErrorCode> _onError;
    private Thread _thread;
    private bool _hasBaseline;
    private long _lastRawIn;
    private long _lastRawOut;
    private long _totalIn;
    private long _totalOut;
    private long _reportedIn;
    private long _reportedOut;
    private long _restoredIn;
    private long _restoredOut;
    private long _lastReportMs;
    private long _lastSentMs;
    private long _lastPersistMs;
    private long _deviceDeletedSinceMs;
    private long _authErrorSinceMs;
    private int _failureCount;
    private long _firstFailureMs;
    private int _reportIntervalMs;
    private volatile bool _stopped = true;
    private readonly object _lock = new object();

    public UsageReporter2(Action<bool> onDisconnect, Action onSignOut, Action<ErrorCode> onError)
    {
        this._onDisconnect = onDisconnect;
        this._onSignOut = onSignOut;
        this._onError = onError;
    }
    /// <summary>
    /// Ten minutes (1 × 10 … here max(1, 10) × 60 × 1000 = 600 000 ms) that a status 100 must keep
    /// coming back before the session is signed out.
    /// </summary>
    static readonly long
      kPingFallbackCooldownMs =
        (long)Math.Max(1, 10)
          * 60
          * 1000;

    /// <summary>
    /// Static so that every instance shares one lock: the spool file depends only on the current
    /// user, not on the instance.
    /// </summary>
    private static readonly object kDiskLock = new object();

    /// <summary>
    /// Does nothing while the reporter thread is alive. Otherwise it zeroes the counters and
    /// restores unreported usage from disk. Persisting and reporting then run on a background
    /// thread.
    /// </summary>
    public void Start()
    {
        if (this._thread != null && this._thread.IsAlive)
        {
            return;
        }
        this._stopped = false;
        lock (this._lock)
        {
            this._hasBaseline = false;
            this._totalIn = (this._totalOut = (this._reportedIn = (this._reportedOut = 0L)));
            this._restoredIn = (this._restoredOut = 0L);
            this._lastRawIn = (this._lastRawOut = 0L);
        }
        // All three timers start now, so the first persist comes after 5 s and the first report
        // after one full interval.
        long now = NtpClock.GetUptimeMilliseconds();
        this._lastReportMs = (this._lastSentMs = (this._lastPersistMs = now));
        this._deviceDeletedSinceMs = 0L;
        this._authErrorSinceMs = 0L;
        this._failureCount = 0;
        this._firstFailureMs = 0L;
        this._reportIntervalMs = this.NextReportInterval();
        // Must run after the counters are zeroed above, because that reset also clears
        // _restoredIn/_restoredOut.
        this.RestorePending();
        this._thread = new Thread(new ThreadStart(this.RunLoop))
        {
            IsBackground = true,
            Name = StringDecoder2.ResolveString(1901876871)
        };
        this._thread.Start();
    }

    /// <summary>
    /// Exceptions are swallowed, so Stop never throws.
    /// </summary>
    public void Stop()
    {
        // Set first so the loop exits after its current one-second sleep.
        this._stopped = true;
        Thread thread = this._thread;
        this._thread = null;
        try
        {
            // Stop can run on the reporter thread itself, for example from a callback raised
            // inside RunLoop. Joining there would only stall for the whole timeout.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
        }
        catch
        {
        }
        try
        {
            // Persisting happens after the join, so the last pending amount is saved once the loop
            // has stopped changing state.
            this.PersistPending();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes cumulative raw counters, not deltas. Only their growth between calls is added to the
    /// totals.
    /// </summary>
    public void RecordTraffic(long bytesIn, long bytesOut)
    {
        if (this._stopped)
        {
            return;
        }
        lock (this._lock)
        {
            // The first sample only sets the baseline, so traffic from before Start is never
            // counted.
            if (!this._hasBaseline)
            {
                this._lastRawIn = bytesIn;
                this._lastRawOut = bytesOut;
                this._hasBaseline = true;
            }
            else if (bytesIn < this._lastRawIn || bytesOut < this._lastRawOut)
            {
                this._lastRawIn = bytesIn;
                this._lastRawOut = bytesOut;
            }
            else
            {
                this._totalIn += bytesIn - this._lastRawIn;
                this._totalOut += bytesOut - this._lastRawOut;
                this._lastRawIn = bytesIn;
                this._lastRawOut = bytesOut;
            }
        }
    }

    private void RunLoop()
    {
        while (!this._stopped && Volatile.Read(ref this._thread) == Thread.CurrentThread)
        {
            try
            {
                Thread.Sleep(1000);
            }
            catch
            {
            }
            if (this._stopped || Volatile.Read(ref this._thread) != Thread.CurrentThread)
            {
                break;
            }
            long now = NtpClock.GetUptimeMilliseconds();
            // Unreported usage reaches disk at most 5 s late, so a crash loses little.
            if (now - this._lastPersistMs >= 5000L)
            {
                this.PersistPending();
                this._lastPersistMs = now;
            }
            if (now - this._lastReportMs >= this._reportIntervalMs)
            {
                object obj;
                object obj2 = this._lock;
                bool lockTaken = false;
                long totalIn;
                long totalOut;
                long reportedIn;
                long reportedOut;
                long restoredIn;
                long restoredOut;
                try
                {
                    Monitor.Enter(obj2, ref lockTaken);
                    totalIn = this._totalIn;
                    totalOut = this._totalOut;
                    reportedIn = this._reportedIn;
                    reportedOut = this._reportedOut;
                    restoredIn = this._restoredIn;
                    restoredOut = this._restoredOut;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(obj2);
                    }
                }
                // Pending is the live traffic not yet reported plus what was restored from an
                // earlier session. Example: total 5000, reported 3000, restored 700 gives 2700.
                long pendingIn = totalIn - reportedIn + restoredIn;
                long pendingOut = totalOut - reportedOut + restoredOut;
                // With nothing pending the send is skipped, unless 300 000 ms (5 min) have passed
                // since the last send. That case sends a zero report as a heartbeat.
                if (pendingIn <= 0L && pendingOut <= 0L && now - this._lastSentMs < 300000L)
                {
                    this._lastReportMs = now;
                    this._reportIntervalMs = this.NextReportInterval();
                }
                else
                {
                    // Average rate over the time since the last report, floored at 1 s. Example:
                    // 15 000 000 bytes over 10 s is 12 Mbit/s. Because of the ceiling, any nonzero
                    // amount reports at least 1.
                    double seconds = Math.Max(1.0, (double)(now - this._lastReportMs) / 1000.0);
                    int inMbps = (int)Math.Ceiling((double)pendingIn * 8.0 / seconds / 1000000.0);
                    int netMbps = (int)Math.Ceiling((double)pendingOut * 8.0 / seconds / 1000000.0);
                    // Advanced before sending, so a slow or failing send waits a full interval
                    // before the next attempt.
                    this._lastReportMs = now;
                    SendOutcome outcome;
                    try
                    {
                        outcome = this.SendReport(pendingIn, pendingOut, inMbps, netMbps);
                    }
                    catch
                    {
                        outcome = SendOutcome.NotSent;
                    }
                    if (outcome == SendOutcome.Accepted)
                    {
                        obj = obj2;
                        lockTaken = false;
                        try
                        {
                            Monitor.Enter(obj, ref lockTaken);
                            // Marks only the snapshot totals as reported. Traffic recorded while
                            // the request was in flight stays pending for the next report.
                            this._reportedIn = totalIn;
                            this._reportedOut = totalOut;
                            this._restoredIn = 0L;
                            this._restoredOut = 0L;
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(obj);
                            }
                        }
                        this.DeletePending();
                        this._lastSentMs = now;
                        this.ResetFailures();
                    }
                    else if (outcome == SendOutcome.Unconfirmed)
                    {
                        // Unconfirmed means the body was written but no usable reply came back.
                        // The usage is treated as delivered so it is not counted twice, yet it
                        // still feeds the failure backoff.
                        obj = obj2;
                        lockTaken = false;
                        try
                        {
                            Monitor.Enter(obj, ref lockTaken);
                            this._reportedIn = totalIn;
                            this._reportedOut = totalOut;
                            this._restoredIn = 0L;
                            this._restoredOut = 0L;
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(obj);
                            }
                        }
                        this.DeletePending();
                        this._lastSentMs = now;
                        this.RegisterFailure();
                    }
                    else
                    {
                        // Nothing reached the server. The usage stays pending and is saved at
                        // once.
                        this.RegisterFailure();
                        this.PersistPending();
                    }
                    this._reportIntervalMs = this.NextReportInterval();
                }
            }
        }
    }

    /// <summary>
    /// The base interval is scaled by consecutive failures: ×3 from 3, ×5 from 10, ×10 from 30.
    /// Example: with a 10 000 ms base, 12 failures give 50 000 ms.
    /// </summary>
    private int NextReportInterval()
    {
        int baseInterval = RandomPicker.PickThousandfold(StringDecoder2.ResolveString(1901926931), 10, 5);
        int failures = this._failureCount;
        int multiplier = ((failures >= 30) ? 10 : ((failures >= 10) ? 5 : ((failures >= 3) ? 3 : 1)));
        return baseInterval * multiplier;
    }

    private void ResetFailures()
    {
        // Only an accepted report clears the failure window.
        this._failureCount = 0;
        this._firstFailureMs = 0L;
    }

    /// <summary>
    /// The first failure opens a window. A later failure 600 000 ms (10 min) or more after it, with
    /// no accepted report in between, ends the session once.
    /// </summary>
    private void RegisterFailure()
    {
        this._failureCount++;
        long now = NtpClock.GetUptimeMilliseconds();
        if (this._firstFailureMs == 0L)
        {
            this._firstFailureMs = now;
        }
        else if (now - this._firstFailureMs >= 600000L && !this._stopped)
        {
            this._stopped = true;
            this._onDisconnect?.Invoke(obj: true);
            return;
        }
        try
        {
            // The failure count is passed on for host selection. Errors there never affect
            // reporting.
            HostSelector.Instance.TryRefresh(this._failureCount);
        }
        catch
        {
        }
    }

    private void PersistPending()
    {
        long pendingIn;
        long pendingOut;
        // Only the snapshot is taken under _lock. The file write happens outside it, so
        // RecordTraffic is not blocked on disk I/O.
        lock (this._lock)
        {
            pendingIn = this._totalIn - this._reportedIn + this._restoredIn;
            pendingOut = this._totalOut - this._reportedOut + this._restoredOut;
        }
        this.SavePending(pendingIn, pendingOut);
    }

    /// <summary>
    /// Signs bytes in, bytes out, timestamp and user, joined by a separator. On failure it returns
    /// empty, and RestorePending rejects and deletes any file whose checksum is empty.
    /// </summary>
    private static string ComputeChecksum(long bytesIn, long bytesOut, long timestamp, string user)
    {
        try
        {
            return RequestHeaders.ComputeSignature(StringDecoder2.ResolveString(1901876884), string.Empty, string.Empty, bytesIn.ToString() + StringDecoder2.ResolveString(1901975337) + bytesOut.ToString() + StringDecoder2.ResolveString(1901975337) + timestamp.ToString() + StringDecoder2.ResolveString(1901975337) + user);
        }
        catch
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// One spool file per user, named from the MD5 hex of the username, or a fixed name when there
    /// is no user. It is resolved on every call, so a change of user switches files.
    /// </summary>
    private static string GetSpoolPath()
    {
        string user = null;
        try
        {
            user = ((VpnGuard.GetConfig() != null) ? VpnGuard.GetConfig().username : null);
        }
        catch
        {
        }
        string userPart = (string.IsNullOrEmpty(user) ? StringDecoder2.ResolveString(1901927023) : ProgramHelpers.ComputeMd5Hex(user));
        return Path.Combine(ProgramHelpers.GetOpenVpnInstallDir(), StringDecoder2.ResolveString(1901927012) + userPart + StringDecoder2.ResolveString(1901927309));
    }
    private void SavePending(long bytesIn, long bytesOut)
    {
        try
        {
            // Nothing to keep, so any old file is removed instead of writing zeros.
            if (bytesIn <= 0 && bytesOut <= 0)
            {
                this.DeletePending();
                return;
            }
            string spoolPath;
            string cacheUser = null;
            try
            {
                cacheUser = (VpnGuard.GetConfig() != null) ? VpnGuard.GetConfig().username : null;
            }
            catch
            {
            }
            // The save time in UTC seconds. RestorePending uses it to discard data from an earlier
            // month.
            long periodSec = new DateTimeOffset(NtpClock.GetCurrentUtc(), TimeSpan.Zero).ToUnixTimeSeconds();
            JObject payload = new JObject
            {
                [StringDecoder2.ResolveString(1901927321)] = bytesIn,
                [StringDecoder2.ResolveString(1901927336)] = bytesOut,
                [StringDecoder2.ResolveString(1901927358)] = periodSec,
                [StringDecoder2.ResolveString(1901927374)] = cacheUser ?? string.Empty,
                [StringDecoder2.ResolveString(1901876913)] = ComputeChecksum(bytesIn, bytesOut, periodSec, cacheUser ?? string.Empty)
            };
            string plain = payload.ToString();
            string to_write = plain;
            if (LicenseValidator2.Activate())
            {
                string ciphertextHex = ProgramHelpers.EncryptGzipHexPayload(plain, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
                // If encryption yields nothing, the plain JSON is written instead.
                if (!string.IsNullOrEmpty(ciphertextHex))
                {
                    to_write = ciphertextHex;
                }
            }
            string tempPath;
            lock (kDiskLock)
            {
                spoolPath = GetSpoolPath();
                tempPath = spoolPath + StringDecoder2.ResolveString(1901927391);
                // Written to a temporary file first, so a failed write never truncates the
                // existing spool file.
                File.WriteAllText(tempPath, to_write);
                // File.Move throws when the target exists, so the old file is deleted first.
                if (File.Exists(spoolPath))
                {
                    try
                    {
                        File.Delete(spoolPath);
                    }
                    catch
                    {
                    }
                }
                File.Move(tempPath, spoolPath);
            }
        }
        catch
        {
        }
    }
    private void DeletePending()
    {
        try
        {
            lock (kDiskLock)
            {
                string path = GetSpoolPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Any file that cannot be read, decrypted, parsed or verified, that comes from another month,
    /// or that holds nothing is deleted. A file belonging to another user is left in place.
    /// </summary>
    private void RestorePending()
    {
        JObject json;
        string path;
        object obj;
        long bytesIn = 0L;
        long bytesOut = 0L;
        string currentUser;
        bool lockTaken;
        string raw;
        string content;
        bool restored = false;
        try
        {
            currentUser = null;
            try
            {
                currentUser = ((VpnGuard.GetConfig() != null) ? VpnGuard.GetConfig().username : null);
            }
            catch
            {
            }
            obj = kDiskLock;
            lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                path = GetSpoolPath();
                if (!File.Exists(path))
                {
                    return;
                }
                try
                {
                    raw = File.ReadAllText(path);
                }
                catch
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                    return;
                }
                content = raw.TrimStart(Array.Empty<char>());
                // Content that does not start like plain JSON is decrypted, but only when a
                // license is active. Otherwise the raw text goes to the parser.
                if (!content.StartsWith(StringDecoder2.ResolveString(1901977894)) && LicenseValidator2.Activate())
                {
                    try
                    {
                        content = ProgramHelpers.DecryptHexGzipPayload(raw, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
                    }
                    catch
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                try
                {
                    json = JObject.Parse(content);
                }
                catch
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                    return;
                }
                bytesIn = (json[StringDecoder2.ResolveString(1901927321)] != null) ? json[StringDecoder2.ResolveString(1901927321)].Value<long>() : 0L;
                bytesOut = (json[StringDecoder2.ResolveString(1901927336)] != null) ? json[StringDecoder2.ResolveString(1901927336)].Value<long>() : 0L;
                long timestamp = (json[StringDecoder2.ResolveString(1901927358)] != null) ? json[StringDecoder2.ResolveString(1901927358)].Value<long>() : 0L;
                string savedUser = ((json[StringDecoder2.ResolveString(1901927374)] != null) ? json[StringDecoder2.ResolveString(1901927374)].Value<string>() : string.Empty);
                string checksum = ((json[StringDecoder2.ResolveString(1901876913)] != null) ? json[StringDecoder2.ResolveString(1901876913)].Value<string>() : string.Empty);
                if (string.IsNullOrEmpty(checksum) || checksum != ComputeChecksum(bytesIn, bytesOut, timestamp, savedUser ?? string.Empty))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                    return;
                }
                // Applies only when both names are known. The file is kept for its owner rather
                // than deleted.
                if (!string.IsNullOrEmpty(savedUser) && !string.IsNullOrEmpty(currentUser) && savedUser != currentUser)
                {
                    return;
                }
                DateTime localTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
                DateTime now = NtpClock.GetCurrentLocalTime();
                // Only usage saved in the current local calendar month is carried over.
                if (localTime.Year != now.Year || localTime.Month != now.Month)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                    return;
                }
                if (bytesIn <= 0L && bytesOut <= 0L)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                    return;
                }
                restored = true;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }
        catch
        {
            return;
        }
        // Applied after kDiskLock is released, so the two locks are never held together. The
        // restored values replace any earlier ones rather than adding to them.
        if (restored)
        {
            obj = _lock;
            lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                _restoredIn = bytesIn;
                _restoredOut = bytesOut;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }
    }
    /// <summary>
    /// NotSent means the body never went out: no account, no endpoint, or a failed write. After the
    /// write, any failure reads as Unconfirmed.
    /// </summary>
    private SendOutcome SendReport(long bytesIn, long bytesOut, int inMbps, int outMbps)
    {
        VpnAccount account = VpnGuard.GetConfig();
        if (account == null || string.IsNullOrEmpty(HostSelector.EndpointUrl6))
        {
            return SendOutcome.NotSent;
        }
        string query = BuildReportQuery(account, bytesIn, bytesOut, inMbps, outMbps);
        string text = query;
        if (LicenseValidator2.Activate())
        {
            string ciphertextHex = ProgramHelpers.EncryptGzipHexPayload(query, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
            if (!string.IsNullOrEmpty(ciphertextHex))
            {
                text = ciphertextHex;
            }
        }
        // This sets TLS 1.2 for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(HostSelector.EndpointUrl6);
        httpWebRequest.Method = StringDecoder2.ResolveString(1901980335);
        httpWebRequest.ContentType = StringDecoder2.ResolveString(1901975461);
        httpWebRequest.Timeout = 10000;
        httpWebRequest.ReadWriteTimeout = 10000;
        httpWebRequest.KeepAlive = true;
        httpWebRequest.ProtocolVersion = HttpVersion.Version11;
        try
        {
            // Sends the body right away instead of waiting for a 100-continue reply.
            httpWebRequest.ServicePoint.Expect100Continue = false;
        }
        catch
        {
        }
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Length in UTF-8 bytes, not characters.
        httpWebRequest.ContentLength = bytes.Length;
        // Headers are computed over the final body text, encrypted or plain, exactly as sent.
        RequestHeaders.ApplyHeaders(httpWebRequest, text, StringDecoder2.ResolveString(1901975517));
        try
        {
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            return SendOutcome.NotSent;
        }
        string responseText;
        try
        {
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseText = streamReader.ReadToEnd();
                }
            }
        }
        catch
        {
            return SendOutcome.Unconfirmed;
        }
        if (!HandleResponse(responseText))
        {
            return SendOutcome.Unconfirmed;
        }
        return SendOutcome.Accepted;
    }

    private static string BuildReportQuery(VpnAccount account, long bytesIn, long bytesOut, int inMbps, int outMbps)
    {
        string deviceId = ProgramHelpers.GetDeviceId();
        string user = account.username ?? string.Empty;
        // The server sees a hash of username plus device id, not the raw device id.
        string userDeviceHash = ProgramHelpers.ComputeMd5Hex(user + deviceId);
        string osName = ProgramHelpers.GetWindowsVersionName() + StringDecoder2.ResolveString(1901927187);
        // Capped at 32 characters before URL encoding.
        if (osName.Length > 32)
        {
            osName = osName.Substring(0, 32);
        }
        StringBuilder sbx = new StringBuilder(256);
        sbx.Append(StringDecoder2.ResolveString(1901961495)).Append(HttpUtility.UrlEncode(userDeviceHash)).Append(StringDecoder2.ResolveString(1901961517))
            .Append(HttpUtility.UrlEncode(user)).Append(StringDecoder2.ResolveString(1901974774)).Append(HttpUtility.UrlEncode(osName))
            .Append(StringDecoder2.ResolveString(1901927201)).Append(bytesIn).Append(StringDecoder2.ResolveString(1901927222)).Append(bytesOut)
            .Append(StringDecoder2.ResolveString(1901927258)).Append(inMbps).Append(StringDecoder2.ResolveString(1901927265)).Append(outMbps)
            .Append(StringDecoder2.ResolveString(1901926543)).Append(account.multihop);
        return sbx.ToString();
    }

    /// <summary>
    /// Returns false only for an empty, undecodable or non-object reply. Any parsed object counts
    /// as confirmed, whatever it contains.
    /// </summary>
    private bool HandleResponse(string jTxt)
    {
        if (string.IsNullOrEmpty(jTxt))
        {
            return false;
        }
        JObject extracted;
        try
        {
            string plain = DecodeResponse(jTxt);
            if (string.IsNullOrWhiteSpace(plain))
            {
                return false;
            }
            JToken token = JToken.Parse(plain);
            extracted = token as JObject;
            if (extracted == null && token is JArray array)
            {
                if (array.Count <= 0)
                {
                    return false;
                }
                // For an array reply only the first element is read.
                extracted = array[0] as JObject;
            }
            if (extracted == null) return false;

            // After the session has ended the reply is accepted without acting, so no
            // end-of-session callback fires twice.
            if (this._stopped) return true;

            if (extracted[StringDecoder2.ResolveString(1901982668)] != null)
            {
                int statusCode = extracted[StringDecoder2.ResolveString(1901982668)].Value<int>();
                // A recognised status code ends handling, and the quota is not checked. Unknown
                // codes fall through to the quota check.
                if (this.HandleStatusCode(statusCode))
                {
                    return true;
                }
            }
            this.CheckQuota(extracted);
        }
        catch
        {
            return false;
        }
        return true;
    }
    private bool HandleStatusCode(int statusCode)
    {
        // These resets mean 100 and 507 only count while they keep arriving with no other code in
        // between.
        if (statusCode != 100)
        {
            this._authErrorSinceMs = 0L;
        }
        if (statusCode != 507)
        {
            this._deviceDeletedSinceMs = 0L;
        }
        switch (statusCode)
        {
        // Known codes with no action. They still stop the quota check.
        case 500:
        case 501:
        case 505:
            return true;
        case 506:
            if (this._stopped)
            {
                return true;
            }
            this._stopped = true;
            this._onSignOut?.Invoke();
            this._onError?.Invoke(ErrorCode.App_NeedUpgrade);
            return true;
        // Device removal is acted on only if a 507 comes again at least 30 000 ms after the first
        // one.
        case 507:
            {
                long now = NtpClock.GetUptimeMilliseconds();
                if (this._deviceDeletedSinceMs == 0L)
                {
                    this._deviceDeletedSinceMs = now;
                    return true;
                }
                if (now - this._deviceDeletedSinceMs < 30000L)
                {
                    return true;
                }
                if (this._stopped)
                {
                    return true;
                }
                this._stopped = true;
                this._onDisconnect?.Invoke(obj: false);
                this._onError?.Invoke(ErrorCode.Device_Deleted);
                return true;
            }
        // Each terminal case checks and sets _stopped, so its callbacks run at most once.
        case 210:
            if (this._stopped)
            {
                return true;
            }
            this._stopped = true;
            this._onDisconnect?.Invoke(obj: true);
            this._onError?.Invoke(ErrorCode.Account_Expired);
            return true;
        case 3526:
            if (this._stopped)
            {
                return true;
            }
            this._stopped = true;
            this._onDisconnect?.Invoke(obj: true);
            this._onError?.Invoke(ErrorCode.Device_NonMultihop);
            return true;
        case 100:
            {
                long now = NtpClock.GetUptimeMilliseconds();
                if (this._authErrorSinceMs == 0L)
                {
                    this._authErrorSinceMs = now;
                    return true;
                }
                if (now - this._authErrorSinceMs < kPingFallbackCooldownMs)
                {
                    return true;
                }
                if (this._stopped)
                {
                    return true;
                }
                this._stopped = true;
                this._onSignOut?.Invoke();
                this._onError?.Invoke(ErrorCode.Auth_GenericAuthError);
                return true;
            }
        default:
            return false;
        }
    }
    private void CheckQuota(JObject payloadJ)
    {
        if (payloadJ[StringDecoder2.ResolveString(1901926569)] == null || payloadJ[StringDecoder2.ResolveString(1901977187)] == null)
        {
            return;
        }
        long used;
        long limit;
        try
        {
            used = payloadJ[StringDecoder2.ResolveString(1901926569)].Value<long>();
            limit = payloadJ[StringDecoder2.ResolveString(1901977187)].Value<long>();
        }
        catch
        {
            return;
        }
        // A limit of zero or less means no limit. Reaching the limit exactly ends the session, so
        // used 10 with limit 10 disconnects.
        if (limit <= 0 || used < limit) return;
        if (this._stopped) return;
        this._stopped = true;
        this._onDisconnect?.Invoke(obj: true);
        this._onError?.Invoke(ErrorCode.Account_QuotaExceeded);
    }

    /// <summary>
    /// Resolve to plaintext JSON. Server-encrypted envelopes arrive as hex;
    /// return null when the build has no decrypt set, the decrypt fails, or the plaintext is malformed.
    /// </summary>
    private static string DecodeResponse(string responsePayload)
    {
        string trimmed = responsePayload.Trim();
        if (trimmed.StartsWith(StringDecoder2.ResolveString(1901977894))
            || trimmed.StartsWith(StringDecoder2.ResolveString(1901978197)))
        {
            return trimmed;
        }
        // Anything that is neither JSON-like nor hex is rejected without decrypting.
        if (!IsHex(trimmed))
        {
            return null;
        }
        if (!LicenseValidator2.Activate())
        {
            return null;
        }
        try
        {
            string plaintext = ProgramHelpers.DecryptHexGzipPayload(trimmed, LicenseValidator2.GetLicenseSecret(), LicenseValidator2.GetLicenseKey());
            return string.IsNullOrWhiteSpace(plaintext) ? null : plaintext.Trim();
        }
        catch
        {
            return null;
        }
    }
    private static bool IsHex(string s)
    {
        // Each byte takes two hex digits, so empty or odd-length text is rejected.
        if (string.IsNullOrEmpty(s) || s.Length % 2 != 0)
        {
            return false;
        }
        foreach (char c in s)
        {
            if ((c < '0' || c > '9')
                && (c < 'a' || c > 'f')
                && (c < 'A' || c > 'F'))
            {
                return false;
            }
        }
        return true;
    }
}

/*
 * Holds several separate client pieces: a replay window over minute counters, a background error
 * reporter, a socket adapter, a server picker over the configured list, and a WPF update dialog.
 * Error reports go from Report into a queue, and a single background thread passes each one to
 * UploadReport. UploadReport writes it to a DPAPI-protected spool file, and DrainAndRetry then
 * reads each spooled file, encrypts it with AES-GCM and posts it. ReplayWindow keeps all of its
 * state under one lock, while ErrorReporter's state is static and shared by every caller in the
 * process. The update dialog downloads a file, checks its signature, runs it and then shuts the
 * application down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using JalraVia.Model;

/// <summary>
/// Accepts each minute value at most once within a 1024-minute window behind the highest minute
/// seen. Bit k of the bitmap, spread over 16 words of 64 bits, marks that minute baseMinute - k was
/// seen. All members lock syncRoot, so one instance can be shared across threads.
/// </summary>
public sealed class ReplayWindow
{
    /// <summary>
    /// The highest minute accepted so far. It is 0 after construction or Reset, and minute 0 is
    /// never accepted, so 0 means nothing has been seen.
    /// </summary>
    private uint baseMinute;
    /// <summary>
    /// Word i holds offsets 64*i to 64*i+63 behind baseMinute. For example, offset 70 is word 1,
    /// bit 6.
    /// </summary>
    private readonly ulong[] bits = new ulong[16];
    private readonly object syncRoot = new object();

    public uint GetHighestSeen()
    {
        var result = 0u;
        var flag = false;
        try
        {
            Monitor.Enter(this.syncRoot, ref flag);
            result = this.baseMinute;
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(this.syncRoot);
            }
        }
        return result;
    }

    public int GetWindowSize()
    {
        return 16 * 64;
    }

    public void Reset()
    {
        var flag = false;
        try
        {
            Monitor.Enter(this.syncRoot, ref flag);
            this.baseMinute = 0u;
            for (int i = 0; i < 16; i++)
            {
                this.bits[i] = 0uL;
            }
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(this.syncRoot);
            }
        }
    }

    /// <summary>
    /// A newer minute moves the window forward and is accepted. An older minute inside the window
    /// is accepted only if its bit is still clear. A minute equal to baseMinute, or 1024 or more
    /// behind it, is rejected.
    /// </summary>
    public bool Accept(uint minute, long unixTime, int streamId, int hash)
    {
        if (minute == 0u)
        {
            return false;
        }
        var result = false;
        var flag = false;
        try
        {
            Monitor.Enter(this.syncRoot, ref flag);
            // Trace with baseMinute 100: minute 103 shifts the bitmap by 3 and sets bit 0, so the
            // old minute 100 now sits at offset 3.
            if (minute > this.baseMinute)
            {
                var num = minute - this.baseMinute;
                // A jump of 1024 or more leaves nothing of the old window, so the bitmap is
                // cleared and only the new minute is marked.
                if (num >= this.GetWindowSize())
                {
                    for (var i = 0; i < 16; i++)
                    {
                        this.bits[i] = 0uL;
                    }
                    this.bits[0] = 1uL;
                }
                else
                {
                    this.Shift(num);
                    this.bits[0] |= 1uL;
                }
                this.baseMinute = minute;
                result = true;
            }
            else if (minute != this.baseMinute)
            {
                var num = this.baseMinute - minute;
                if (num >= this.GetWindowSize())
                {
                    result = false;
                }
                else
                {
                    // Trace with baseMinute 103 and minute 101: num is 2, which gives word 0 and
                    // mask 1 << 2. The first call sets that bit and returns true, and a repeat
                    // finds the bit set and returns false.
                    var num2 = (int)(num / 64);
                    var num3 = (int)(num & 63);
                    var num4 = 1uL << num3;
                    if ((this.bits[num2] & num4) != 0uL)
                    {
                        result = false;
                    }
                    else
                    {
                        this.bits[num2] |= num4;
                        result = true;
                    }
                }
            }
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(this.syncRoot);
            }
        }
        return result;
    }

    /// <summary>
    /// Moves every bit offset positions toward older offsets, dropping bits pushed past offset
    /// 1023. Accept only calls this with offsets below 1024, so the word shift num is at most 15.
    /// </summary>
    private void Shift(uint offset)
    {
        if (offset == 0u)
        {
            return;
        }
        var num = (int)(offset / 64u);
        var num2 = (int)(offset & 63u);
        int j;
        if (num2 == 0)
        {
            // The loop runs from word 15 down because each word reads only lower-index words.
            // Going downward means those sources are read before they are overwritten.
            for (var i = 15; i >= 0; i--)
            {
                var num3 = i - num;
                this.bits[i] = ((num3 >= 0) ? this.bits[num3] : 0uL);
            }
        }
        else
        {
            // When the shift is not a multiple of 64, each word combines two source words. With
            // offset 70 (num 1, num2 6), bits[j] becomes bits[j-1] << 6 | bits[j-2] >> 58.
            var num4 = 64 - num2;
            for (j = 15; j >= 0; j--)
            {
                var num5 = j - num;
                var num6 = j - num - 1;
                var num7 = (num5 >= 0 && num5 < 16) ? this.bits[num5] : 0uL;
                var num8 = (num6 >= 0 && num6 < 16) ? this.bits[num6] : 0uL;
                this.bits[j] = (num7 << num2 | num8 >> num4);
            }
        }
    }
}
/// <summary>
/// Collects error text, turns it into a size-limited JSON report, and spools it on disk protected
/// with DPAPI for the current user. A single background thread later posts the spooled files
/// encrypted. Every public entry point swallows exceptions so that reporting never throws into the
/// caller.
/// </summary>
internal static class ErrorReporter
{
    /// <summary>
    /// Returns without doing anything unless NetworkHelper.GetShowTray() is true. Otherwise it
    /// timestamps the report now, queues it, and wakes the worker thread, which does the slow work
    /// off the caller's thread.
    /// </summary>
    public static void Report(string source, string details)
    {
        try
        {
            if (!NetworkHelper.GetShowTray())
            {
                return;
            }
            ErrorReporter.EnsureWorkerIsRunning();
            ErrorReporter.PendingReport pendingReport = new ErrorReporter.PendingReport();
            pendingReport.Source = source;
            pendingReport.Details = details;
            pendingReport.Timestamp = ErrorReporter.CurrentIsoTime();
            ErrorReporter.Queue.Enqueue(pendingReport);
            ErrorReporter.WakeSignal.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts the worker if needed and wakes it. The worker then also runs DrainAndRetry, which
    /// posts whatever is already spooled even when the queue is empty.
    /// </summary>
    public static void Flush()
    {
        try
        {
            ErrorReporter.EnsureWorkerIsRunning();
            ErrorReporter.WakeSignal.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds and spools the report on the caller's thread instead of queueing it. Posting still
    /// happens only when the worker next drains the spool.
    /// </summary>
    public static void ReportImmediately(string source, string details)
    {
        try
        {
            if (!NetworkHelper.GetShowTray())
            {
                return;
            }
            ErrorReporter.UploadReport(source, details, ErrorReporter.CurrentIsoTime());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers NtpClock's time and falls back to the local clock if that call throws. Both branches
    /// use the same format string, so timestamps look alike either way.
    /// </summary>
    private static string CurrentIsoTime()
    {
        try
        {
            var dt = NtpClock.GetCurrentLocalTime();
            return dt.ToString("OKW_1901978221");
        }
        catch
        {
            var dt = DateTime.Now;
            return dt.ToString("OKW_1901978221");
        }
    }

    /// <summary>
    /// Interlocked.Exchange sets WorkerStarted to 1 and returns its old value, so only the first
    /// caller across all threads starts a thread. Because it is a background thread, it does not
    /// keep the process alive at exit.
    /// </summary>
    private static void EnsureWorkerIsRunning()
    {
        if (Interlocked.Exchange(ref ErrorReporter.WorkerStarted, 1) != 0)
        {
            return;
        }
        new Thread(new ThreadStart(ErrorReporter.WorkerLoop))
        {
            IsBackground = true,
            Name = "OKW_1902112330"
        }.Start();
    }

    /// <summary>
    /// Runs for the life of the process. Each wake first spools every queued report and then tries
    /// to post the whole spool. Failures are swallowed per item, so one bad report does not stop
    /// the loop.
    /// </summary>
    private static void WorkerLoop()
    {
        while (true)
        {
            try
            {
                // WakeSignal is auto-reset, so several Set calls made before this wait collapse
                // into one wake. Nothing is lost because the inner loop empties the whole queue.
                ErrorReporter.WakeSignal.WaitOne();
            }
            catch
            {
            }
            ErrorReporter.PendingReport pendingReport;
            while (ErrorReporter.Queue.TryDequeue(out pendingReport))
            {
                try
                {
                    ErrorReporter.UploadReport(pendingReport.Source, pendingReport.Details, pendingReport.Timestamp);
                }
                catch
                {
                }
            }
            try
            {
                ErrorReporter.DrainAndRetry();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The spool folder lives under the user's local application data. A failed CreateDirectory is
    /// ignored, and later file calls then fail inside their own handlers.
    /// </summary>
    private static string GetSpoolDirectory()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OKW_1901984432", "OKW_1902112346");
        try
        {
            Directory.CreateDirectory(path);
        }
        catch
        {
        }
        return path;
    }

    /// <summary>
    /// Returns quietly when BuildPayload gives null or DPAPI protection fails. Exceptions from
    /// writing or moving the file still propagate to the caller, and both callers catch them.
    /// </summary>
    private static void UploadReport(string source, string details, string timestamp)
    {
        string text;
        string clientDevice = ErrorReporter.BuildPayload(source, details, timestamp);
        if (clientDevice == null)
        {
            return;
        }
        byte[] array;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(clientDevice);
            array = ProtectedData.Protect(bytes, ErrorReporter.DpapiEntropy, DataProtectionScope.CurrentUser);
        }
        catch
        {
            return;
        }
        string spoolDirectory = ErrorReporter.GetSpoolDirectory();
        // A fresh Guid in each name keeps concurrent reports from colliding in the spool folder.
        text = Path.Combine(spoolDirectory, "OKW_1902112362" + Guid.NewGuid().ToString("OKW_1901960687") + "OKW_1901916257");
        string text2 = text + "OKW_1901927391";
        // The bytes are written under a second name and only then moved to the final name, so the
        // final name appears only once the file is complete.
        File.WriteAllBytes(text2, array);
        // File.Move throws if the destination already exists, so a leftover file with the same
        // name is removed first.
        if (File.Exists(text))
        {
            try
            {
                File.Delete(text);
            }
            catch
            {
            }
        }
        File.Move(text2, text);
        ErrorReporter.TrimSpool(spoolDirectory);
    }

    /// <summary>
    /// Returns a compact JSON body of roughly 3000 UTF-8 bytes at most, or null when the text is
    /// blank or any step throws. The account name and end date come from VpnGuard.GetConfig() when
    /// it is available.
    /// </summary>
    private static string BuildPayload(string source, string details, string timestamp)
    {
        string result;
        try
        {
            string prefix = string.IsNullOrEmpty(source) ? string.Empty : "OKW_1901978197" + source + "OKW_1901978507";
            // Text from this one source skips TextSanitizer.CleanText and is used exactly as
            // given. Every other source is passed through the sanitizer.
            string text = (source == "OKW_1902110790") ? (prefix + details) : TextSanitizer.CleanText(prefix + details, 0);
            if (string.IsNullOrWhiteSpace(text))
            {
                result = null;
            }
            else
            {
                string text2 = string.Empty;
                string expireTime = string.Empty;
                try
                {
                    VpnAccount account = VpnGuard.GetConfig();
                    if (account != null)
                    {
                        text2 = (account.username ?? string.Empty);
                        expireTime = (account.enddate ?? string.Empty);
                    }
                }
                catch
                {
                }
                string osText;
                try
                {
                    osText = "OKW_1902112353" + Environment.OSVersion.Version?.ToString();
                }
                catch
                {
                    osText = "OKW_1902112370";
                }
                JObject jobject = new JObject();
                jobject["OKW_1902112652"] = ErrorReporter.MapProtocol(source);
                jobject["OKW_1902112666"] = string.Empty;
                jobject["OKW_1902112661"] = string.Empty;
                jobject["OKW_1902112673"] = osText;
                jobject["OKW_1902112696"] = ErrorReporter.CutString(text2, 128);
                jobject["OKW_1902112713"] = expireTime;
                jobject["OKW_1902112735"] = string.Empty;
                jobject["OKW_1902112725"] = timestamp;
                // The body is first measured with an empty details field, so whatever space is
                // left can go to the details. For example, a 400-byte skeleton leaves 2600 bytes
                // for details.
                int num = Encoding.UTF8.GetByteCount(jobject.ToString(Formatting.None, new JsonConverter[0]));
                int num2 = 3000 - num;
                // The details allowance never drops below 40 bytes, even when the other fields
                // already use most of the 3000-byte budget. In that case the body can end up above
                // 3000 bytes.
                if (num2 < 40)
                {
                    num2 = 40;
                }
                jobject["OKW_1902112735"] = ErrorReporter.CutToByteLength(text, num2);
                result = jobject.ToString(Formatting.None, new JsonConverter[0]);
                // JSON escaping can make the details field larger than its raw size, so the
                // allowance shrinks by the overflow until the body fits or reaches 40.
                int num3 = Encoding.UTF8.GetByteCount(result) - 3000;
                while (num3 > 0 && num2 > 40)
                {
                    num2 = Math.Max(40, num2 - num3);
                    jobject["OKW_1902112735"] = ErrorReporter.CutToByteLength(text, num2);
                    result = jobject.ToString(Formatting.None, new JsonConverter[0]);
                    num3 = Encoding.UTF8.GetByteCount(result) - 3000;
                }
            }
        }
        catch
        {
            result = null;
        }
        return result;
    }

    /// <summary>
    /// Maps a report source to the category string stored in the payload. Three sources share one
    /// category, and any unrecognised or null source gets the final default.
    /// </summary>
    private static string MapProtocol(string protocol)
    {
        if (protocol == "OKW_1902110790")
        {
            return "OKW_1902110790";
        }
        if (protocol == "OKW_1902112738")
        {
            return "OKW_1902112765";
        }
        if (protocol == "OKW_1901872004" || protocol == "OKW_1901872077" || protocol == "OKW_1901878667")
        {
            return "OKW_1901909834";
        }
        if (protocol == "OKW_1901976570")
        {
            return "OKW_1901976570";
        }
        return "OKW_1901891627";
    }

    /// <summary>
    /// Cuts by UTF-16 characters, not bytes, and turns null into an empty string so the JSON field
    /// is never null.
    /// </summary>
    private static string CutString(string str, int maxLength)
    {
        if (str == null || str.Length <= maxLength)
        {
            return str ?? string.Empty;
        }
        return str.Substring(0, maxLength);
    }

    /// <summary>
    /// Shortens a string so its UTF-8 encoding fits maxBytes, then appends a fixed suffix. Strings
    /// that already fit are returned unchanged, and null becomes empty.
    /// </summary>
    private static string CutToByteLength(string str, int maxBytes)
    {
        if (string.IsNullOrEmpty(str))
        {
            return str ?? string.Empty;
        }
        Encoding utf8 = Encoding.UTF8;
        if (utf8.GetByteCount(str) <= maxBytes)
        {
            return str;
        }
        // The prefix target keeps three bytes back for the suffix and is at least 1. For example,
        // maxBytes 40 allows a prefix of up to 37 bytes.
        int num = Math.Max(1, maxBytes - 3);
        int num2 = 0;
        int i = str.Length;
        // This is a binary search for the longest character prefix whose UTF-8 size fits. num2
        // always fits and i is an upper bound. Rounding the midpoint up guarantees progress when
        // the two differ by one.
        while (num2 < i)
        {
            int num3 = (num2 + i + 1) / 2;
            if (utf8.GetByteCount(str.Substring(0, num3)) <= num)
            {
                num2 = num3;
            }
            else
            {
                i = num3 - 1;
            }
        }
        return str.Substring(0, num2) + "OKW_1901872661";
    }

    /// <summary>
    /// Posts spooled files one at a time while AppState.IsNetworkAvailable() holds. Each file is deleted once the
    /// server has answered for it, or once it can no longer be read or encrypted.
    /// </summary>
    private static void DrainAndRetry()
    {
        string spoolDirectory = ErrorReporter.GetSpoolDirectory();
        string[] array;
        try
        {
            // The file list is taken before the network check, so an offline call still reads the
            // directory and then posts nothing.
            array = Directory.GetFiles(spoolDirectory, "OKW_1902112756");
        }
        catch
        {
            array = new string[0];
        }
        if (!AppState.IsNetworkAvailable())
        {
            return;
        }
        // Sorting makes the posting order follow file names. Since names contain Guids, this is
        // not the order the reports were written in.
        Array.Sort<string>(array);
        // The SHA-256 digest of the constant string is 32 bytes, which is the AES-256 key that
        // Encrypt uses for every file.
        byte[] hmacKey = ErrorReporter.DeriveHmacKey("OKW_1902112267");
        foreach (string path in array)
        {
            if (!AppState.IsNetworkAvailable())
            {
                return;
            }
            string text;
            try
            {
                byte[] protectedData = File.ReadAllBytes(path);
                byte[] bytes = ProtectedData.Unprotect(protectedData, ErrorReporter.DpapiEntropy, DataProtectionScope.CurrentUser);
                text = Encoding.UTF8.GetString(bytes);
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
                continue;
            }
            string text2;
            try
            {
                text2 = ErrorReporter.Encrypt(text, hmacKey);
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
                continue;
            }
            // An envelope over 4096 characters is deleted without being sent.
            if (text2 == null || text2.Length > 4096)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
            else
            {
                string responseBody;
                int status = ErrorReporter.PostBatch(text2, out responseBody);
                // Status 0 (no response) and any other code stop the drain and leave this file and
                // the rest in place for the next wake. Answers 200, 400 and 413 all remove the
                // file, so it is not sent again.
                if (status != 200 && status != 400 && status != 413)
                {
                    return;
                }
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the secret with SHA-256. A null secret is hashed as an empty
    /// string.
    /// </summary>
    private static byte[] DeriveHmacKey(string secret)
    {
        byte[] result;
        using (SHA256 sha = SHA256.Create())
        {
            result = sha.ComputeHash(Encoding.UTF8.GetBytes(secret ?? string.Empty));
        }
        return result;
    }

    /// <summary>
    /// Returns Base64 of the 12-byte nonce, followed by the ciphertext, followed by the 16-byte GCM
    /// tag. For example, 100 JSON bytes give 12 + 116 = 128 bytes, which is 172 Base64 characters.
    /// </summary>
    private static string Encrypt(string json, byte[] key)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        // A new random nonce is drawn for every call. AES-GCM requires that a nonce never repeats
        // under the same key.
        var nonce = new byte[12];
        using (var rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(nonce);
        }
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, null));
        var array3 = new byte[cipher.GetOutputSize(bytes.Length)];
        var num = cipher.ProcessBytes(bytes, 0, bytes.Length, array3, 0);
        num += cipher.DoFinal(array3, num);
        var array4 = new byte[nonce.Length + num];
        Buffer.BlockCopy(nonce, 0, array4, 0, nonce.Length);
        Buffer.BlockCopy(array3, 0, array4, nonce.Length, num);
        return Convert.ToBase64String(array4);
    }

    /// <summary>
    /// Returns the HTTP status code, including error codes taken from the WebException response, or
    /// 0 when no response arrived. responseBody holds the server text, or the failure details when
    /// there was no response.
    /// </summary>
    private static int PostBatch(string envelopeJson, out string responseBody)
    {
        responseBody = string.Empty;
        int result;
        try
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this line also changes the
            // TLS setting for every other request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var webRequest = (HttpWebRequest)WebRequest.Create("OKW_1902112443");
            webRequest.Method = "OKW_1901980335";
            webRequest.ContentType = "OKW_1902112518";
            webRequest.Timeout = 8000;
            webRequest.ReadWriteTimeout = 8000;
            webRequest.KeepAlive = false;
            webRequest.Headers["OKW_1902116454"] = "OKW_1902112466";
            try
            {
                // With Expect100Continue off, the body is sent at once instead of waiting for a
                // 100-continue reply first.
                webRequest.ServicePoint.Expect100Continue = false;
            }
            catch
            {
            }
            byte[] bytes = Encoding.UTF8.GetBytes(envelopeJson);
            webRequest.ContentLength = (long)bytes.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                responseBody = ErrorReporter.ReadResponseBody(httpWebResponse);
                result = (int)httpWebResponse.StatusCode;
            }
        }
        catch (WebException webException)
        {
            HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;
            if (httpWebResponse != null)
            {
                responseBody = ErrorReporter.ReadResponseBody(httpWebResponse);
                result = (int)httpWebResponse.StatusCode;
            }
            else
            {
                responseBody = webException.Status.ToString() + "OKW_1901983872" + webException.Message;
                result = 0;
            }
        }
        catch (Exception ex)
        {
            responseBody = ex.Message;
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Reads the whole response as text using StreamReader's default encoding detection, and
    /// returns an empty string on any read failure.
    /// </summary>
    private static string ReadResponseBody(HttpWebResponse response)
    {
        string result;
        try
        {
            using (Stream responseStream = response.GetResponseStream())
            {
                using (StreamReader streamReader = new StreamReader(responseStream))
                {
                    result = streamReader.ReadToEnd();
                }
            }
        }
        catch
        {
            result = string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Once more than 100 spool files exist, deletes the ones that sort first by name until 100 are
    /// left. Deletes that fail are skipped, so more than 100 files can remain.
    /// </summary>
    private static void TrimSpool(string spoolDir)
    {
        try
        {
            string[] array = Directory.GetFiles(spoolDir, "OKW_1902112756");
            if (array.Length <= 100)
            {
                return;
            }
            Array.Sort<string>(array);
            int count = array.Length - 100;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    File.Delete(array[i]);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Set to 1 by the first EnsureWorkerIsRunning call and never reset, so the worker thread is
    /// started at most once per process.
    /// </summary>
    private static int WorkerStarted;

    private static readonly ConcurrentQueue<ErrorReporter.PendingReport> Queue = new ConcurrentQueue<ErrorReporter.PendingReport>();

    private static readonly AutoResetEvent WakeSignal = new AutoResetEvent(false);

    /// <summary>
    /// This entropy must be identical for Protect in UploadReport and Unprotect in DrainAndRetry.
    /// If it changes, existing spool files fail to unprotect and get deleted.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("OKW_1902112300");

    private sealed class PendingReport
    {
        public string Source;

        public string Details;

        public string Timestamp;
    }
}

/// <summary>
/// Adapts AsyncSocket to IAsyncSocket with the roles moved around. BeginConnect does no network
/// work, while BeginBind opens the real connection to the endpoint it is given. The remote endpoint
/// reported is always a placeholder endpoint object.
/// </summary>
public sealed class TcpSocketAdapter : IAsyncSocket
{
    private EndPoint assignedDestination;
    private AsyncSocket localHandle = new AsyncSocket();
    private readonly EndPoint streamTarget = new DummyEndPoint();

    public TcpSocketAdapter()
    {
    }

    public EndPoint GetLocalEndPoint()
    {
        return this.localHandle.GetLocalEndPoint();
    }

    public EndPoint GetRemoteEndPoint()
    {
        return this.streamTarget;
    }

    public EndPoint GetBoundEndPoint()
    {
        return this.assignedDestination;
    }

    private void SetBoundEndPoint(EndPoint endPoint)
    {
        this.assignedDestination = endPoint;
    }

    /// <summary>
    /// Runs the callback before returning, with an already-completed result that carries the
    /// caller's state. No socket activity takes place.
    /// </summary>
    public void BeginConnect(EndPoint remoteEndPoint, AsyncCallback callback, object state)
    {
        CompletedAsyncResult completedResult = new CompletedAsyncResult(state);
        callback?.Invoke(completedResult);
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
    }

    /// <summary>
    /// Records the endpoint for GetBoundEndPoint and then starts a real connect to it on the
    /// wrapped socket.
    /// </summary>
    public void BeginBind(EndPoint endPoint, AsyncCallback callback, object state)
    {
        this.SetBoundEndPoint(endPoint);
        localHandle.BeginConnect(endPoint, callback, state);
    }

    /// <summary>
    /// Finishes the connect started in BeginBind and then turns on TCP NoDelay. The option can only
    /// be set after the connect has completed.
    /// </summary>
    public void EndBind(IAsyncResult asyncResult)
    {
        localHandle.EndConnect(asyncResult);
        localHandle.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Tcp, System.Net.Sockets.SocketOptionName.NoDelay, true);
    }

    public void BeginSend(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        this.localHandle.BeginSend(buffer, offset, size, socketFlags, callback, state);
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        return this.localHandle.EndSend(asyncResult);
    }

    public void BeginReceive(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        this.localHandle.BeginReceive(buffer, offset, size, socketFlags, callback, state);
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        return this.localHandle.EndReceive(asyncResult);
    }

    public void Shutdown(System.Net.Sockets.SocketShutdown how)
    {
        this.localHandle.Shutdown(how);
    }

    public void Close()
    {
        this.localHandle.Close();
    }

    /// <summary>
    /// Reports IsCompleted and CompletedSynchronously as true from construction. No wait handle is
    /// created, so callers get the outcome through the callback.
    /// </summary>
    private sealed class CompletedAsyncResult : IAsyncResult
    {
        private readonly WaitHandle waitHandle;
        private readonly object state;
        private readonly bool isCompleted = true;
        private readonly bool completedSynchronously = true;

        public CompletedAsyncResult(object state)
        {
            this.state = state;
        }

        public bool IsCompleted
        {
            get
            {
                return this.isCompleted;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return this.waitHandle;
            }
        }

        public object AsyncState
        {
            get
            {
                return this.state;
            }
        }

        public bool CompletedSynchronously
        {
            get
            {
                return this.completedSynchronously;
            }
        }
    }

    /// <summary>
    /// The placeholder returned by GetRemoteEndPoint. Its address family is the enum's default
    /// value, Unspecified, and it prints as a fixed string.
    /// </summary>
    private sealed class DummyEndPoint : EndPoint
    {
        private readonly AddressFamily addressFamily;

        public DummyEndPoint()
        {
        }

        public override AddressFamily AddressFamily
        {
            get
            {
                return this.addressFamily;
            }
        }

        public override string ToString()
        {
            return "OKW_1901896607";
        }
    }
}

/// <summary>
/// Picks a server from the list in the app context's configs. Status is a fixed string, and the
/// select, latency and activation hooks do nothing.
/// </summary>
internal sealed class ServerSelector : IServerManager
{
    private AppContext _vpnService;

    private readonly Random random = new System.Random();

    public ServerSelector(AppContext appContext)
    {
        this._vpnService = appContext;
    }

    public string Name
    {
        get
        {
            return TextResources2.GetText("OKW_1901985051");
        }
    }

    public string GetStatus()
    {
        return "OKW_1901985064";
    }

    public void Refresh()
    {
    }

    /// <summary>
    /// In Random mode, the non-negative value from Random.Next picks a server. In every other mode,
    /// the client endpoint's hash, masked to non-negative, picks one, so the same client endpoint
    /// gets the same server while the list is unchanged. An empty list makes the modulo throw
    /// DivideByZeroException.
    /// </summary>
    public Server Connect(SelectionMode2 mode, IPEndPoint clientEndPoint, EndPoint remoteEndPoint)
    {
        List<Server> configs = this._vpnService.GetConfigs().configs;
        int index;
        if (mode == SelectionMode2.Random)
        {
            index = this.random.Next();
        }
        else
        {
            index = clientEndPoint.GetHashCode() & int.MaxValue;
        }
        return configs[index % configs.Count];
    }

    public void SetLatency(Server server, TimeSpan latency)
    {
    }

    public void Select(Server server)
    {
    }

    public void Activate(Server server)
    {
    }

    public void Deactivate(Server server)
    {
    }
}

namespace Views
{
    public sealed partial class UpdateDialog : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The update offered by ShowUpdate. DownloadButton_Click checks it for null before using
        /// it.
        /// </summary>
        private Session2 _update;

        /// <summary>
        /// Set only while a download is in progress. ReleaseClient unhooks the handlers, disposes
        /// it and clears it back to null.
        /// </summary>
        private WebClient _webClient;

        /// <summary>
        /// Started when the download begins and used only to compute the average speed.
        /// </summary>
        private Stopwatch _stopwatch;

        private string _downloadPath;

        public UpdateDialog()
        {
            InitializeComponent();
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the running and offered versions, fills the change list, and switches to the info
        /// panel with the progress panel hidden.
        /// </summary>
        public void ShowUpdate(Session2 update)
        {
            this._update = update;
            this.VersionText.Text = "OKW_1902111820" + Session2.RunningVersion + "OKW_1902111812" + update.mcj;
            this.ChangeList.ItemsSource = UpdateDialog.ParseChangeLog(update.mco);
            this.InfoPanel.Visibility = System.Windows.Visibility.Visible;
            this.ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.Visibility = System.Windows.Visibility.Visible;
        }

        private void LaterButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Switches to the progress panel and starts an asynchronous download into the temp folder.
        /// The target file name is taken from the update's mcl, while the download URL comes from
        /// mcm. A synchronous failure releases the client and returns to the info panel.
        /// </summary>
        private void DownloadButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._update == null || System.String.IsNullOrEmpty(this._update.mcm))
            {
                EventReporter.ReportError("OKW_1901941344", "OKW_1902111853");
                return;
            }
            this.InfoPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.ProgressPanel.Visibility = System.Windows.Visibility.Visible;
            this.StatusText.Text = "OKW_1902112164";
            this.PercentText.Text = "OKW_1902112233";
            this.SetProgress(0d);
            this.CancelButton.IsEnabled = true;
            this._downloadPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(this._update.mcl));
            this._webClient = new System.Net.WebClient();
            this._webClient.Headers.Add("OKW_1901985340", "OKW_1902112224");
            this._webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(this.Client_DownloadProgressChanged);
            this._webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.Client_DownloadFileCompleted);
            this._stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                this._webClient.DownloadFileAsync(new System.Uri(this._update.mcm), this._downloadPath);
            }
            catch (System.Exception ex)
            {
                this.ReleaseClient();
                this.ShowInfoPanel();

                EventReporter.ReportError("OKW_1901941344", "OKW_1902112041" + ex.Message);
            }
        }

        /// <summary>
        /// WebClient raises this event through the synchronization context captured when the
        /// download started, so controls can be updated directly when the download began on the UI
        /// thread. The percentage is clamped to the range 0 to 100 before display.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            int percent = e.ProgressPercentage;
            if (percent < 0)
            {
                percent = 0;
            }
            else if (percent > 100)
            {
                percent = 100;
            }
            this.PercentText.Text = percent.ToString() + "OKW_1901961897";
            this.SetProgress(percent);
            this.BytesText.Text = UpdateDialog.FormatMegabytes(e.BytesReceived) + "OKW_1902112104" + UpdateDialog.FormatMegabytes(e.TotalBytesToReceive) + "OKW_1901908628";
            double seconds = this._stopwatch.Elapsed.TotalSeconds;
            // Speed appears only after 0.3 seconds, so the division by a tiny elapsed time does
            // not show a huge figure. The speed is an average since the start, in MiB per second.
            if (seconds > 0.3)
            {
                double speed = e.BytesReceived / 1048576.0 / seconds;
                this.SpeedText.Text = speed.ToString("OKW_1901966772") + "OKW_1902112102";
            }
        }

        /// <summary>
        /// The client is released first, whatever the outcome. Only a finished download whose
        /// signature SignatureVerifier accepts gets started; a file that fails the check is
        /// deleted.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ReleaseClient();
            if (e.Cancelled)
            {
                ShowInfoPanel();
                return;
            }

            if (e.Error != null)
            {
                ShowInfoPanel();
                EventReporter.ReportError("OKW_1901941344", "OKW_1902112114" + e.Error.Message);

                return;
            }

            System.Boolean signatureValid = false;
            try
            {
                signatureValid = SignatureVerifier.IsTrustedSignedFile(this._downloadPath);
            }
            catch
            {
                signatureValid = false;
            }
            if (!signatureValid)
            {
                try
                {
                    System.IO.File.Delete(this._downloadPath);
                }
                catch
                {
                }
                ShowInfoPanel();
                EventReporter.ReportError("OKW_1901941344", "OKW_1902105277");

                return;
            }
            this.StatusText.Text = "OKW_1902105156";
            this.PercentText.Text = "OKW_1902105495";
            SetProgress(100d);

            this.CancelButton.IsEnabled = false;
            // Process.Start opens the downloaded file, and the app shuts down only if that call
            // did not throw. Otherwise the info panel comes back with the error reported.
            try
            {
                System.Diagnostics.Process.Start(this._downloadPath);
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (System.Exception ex)
            {
                ShowInfoPanel();

                EventReporter.ReportError("OKW_1901941344", "OKW_1902105516" + ex.Message);
            }
        }

        /// <summary>
        /// CancelAsync makes the completion handler run with Cancelled set, and that handler
        /// restores the info panel.
        /// </summary>
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this._webClient != null)
                {
                    this._webClient.CancelAsync();
                }
            }
            catch
            {
            }
        }

        private void ShowInfoPanel()
        {
            this.ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.InfoPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void ReleaseClient()
        {
            try
            {
                if (this._webClient != null)
                {
                    this._webClient.DownloadProgressChanged -= new System.Net.DownloadProgressChangedEventHandler(Client_DownloadProgressChanged);
                    this._webClient.DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(Client_DownloadFileCompleted);
                    this._webClient.Dispose();
                    this._webClient = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits the bar's two star-sized columns by the percentage. For example, 30 gives 30*
        /// done and 70* remaining, after clamping to the range 0 to 100.
        /// </summary>
        private void SetProgress(double percent)
        {
            if (percent < 0d)
            {
                percent = 0d;
            }
            if (percent > 100d)
            {
                percent = 100d;
            }
            this.DoneColumn.Width = new System.Windows.GridLength(percent, System.Windows.GridUnitType.Star);
            this.RemainingColumn.Width = new System.Windows.GridLength(100d - percent, System.Windows.GridUnitType.Star);
        }

        /// <summary>
        /// Zero or a negative size, such as the -1 WebClient reports when the total is unknown,
        /// gets a fixed placeholder instead of a number.
        /// </summary>
        private static System.String FormatMegabytes(System.Int64 bytes)
        {
            if (bytes <= 0L)
            {
                return "OKW_1901971918";
            }
            return (bytes / 1048576.0).ToString("OKW_1901966772");

        }

        /// <summary>
        /// Splits on '|', ';' and line breaks, trims each part, and adds a fixed prefix to each
        /// one. For example, "a|b;;c" gives three items. A blank log gives one fixed entry.
        /// </summary>
        private static System.Collections.Generic.List<System.String> ParseChangeLog(System.String changeLog)
        {
            System.Collections.Generic.List<System.String> items = new System.Collections.Generic.List<System.String>();
            if (System.String.IsNullOrWhiteSpace(changeLog))
            {
                items.Add("OKW_1902105571");

                return items;
            }
            System.String[] parts = changeLog.Split(new System.Char[]
            {
                '|',
                ';',
                '\n',
                '\r'
            }, System.StringSplitOptions.RemoveEmptyEntries);

            foreach (System.String part in parts)
            {
                System.String text = part.Trim();
                if (text.Length > 0)
                {
                    items.Add("OKW_1902105410" + text);
                }
            }
            // Covers a log whose parts all trim to empty, for example " | ". The whole trimmed
            // log, here "|", is shown as a single item.
            if (items.Count == 0)
            {
                items.Add("OKW_1902105410" + changeLog.Trim());
            }

            return items;
        }
    }
}

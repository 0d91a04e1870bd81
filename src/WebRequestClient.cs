/*
 * Runs HTTP requests asynchronously over HttpWebRequest and reports each outcome to an
 * Action<string,bool> callback as response text, or as an empty string on failure. StartGet begins
 * the response directly, while StartPost first writes the body in
 * RequestBodyState.OnRequestStream. Both paths end in OnResponse, guarded by a 30-second
 * registered wait that aborts a slow request. A name resolution failure instead queues the request
 * to DnsHttpClient.RequestUrl. Once a PendingRequest exists, delivery goes through its one-shot
 * Complete, optionally posted to a SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;

/// <summary>
/// Asynchronous HTTP helper that delivers GET/POST results through callbacks, with timeouts and a fallback when name resolution fails.
/// </summary>
internal sealed class WebRequestClient
{
    /// <summary>
    /// Applies TLS 1.2 and a limit of 100 connections process-wide, and swallows any exception from
    /// these settings.
    /// </summary>
    static WebRequestClient()
    {
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 100;
        }
        catch { }
    }
    /// <summary>
    /// Keeps the first non-null context it sees. It is the fallback for requests started on a
    /// thread with no current context, and the only context DeliverResult uses.
    /// </summary>
    public static void CaptureSyncContext()
    {
        if (syncContext == null)
        {
            syncContext = SynchronizationContext.Current;
        }
    }
    /// <summary>
    /// When postToContext is set, the callback is posted to the context current at this call, or
    /// else to the captured one. The second callback argument echoes this flag rather than
    /// reporting success.
    /// </summary>
    public void StartGet(string url, bool postToContext, Action<string, bool> callback)
    {
        PendingRequest pending = null;
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = StringDecoder2.ResolveString(1901980305);
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.ServicePoint.Expect100Continue = false;
            request.ProtocolVersion = HttpVersion.Version11;
            // This limits stream reads and writes to 30 s; the wait for the response itself is
            // bounded by the registered wait below.
            request.ReadWriteTimeout = 30000;
            ServicePoint servicePoint = request.ServicePoint;
            // Connections are recycled after 5 minutes, keep-alive probes start after 30 s idle
            // and repeat every 5 s, and Nagle is off so small writes go out at once.
            servicePoint.ConnectionLeaseTimeout = 300000;
            servicePoint.SetTcpKeepAlive(true, 30000, 5000);
            servicePoint.UseNagleAlgorithm = false;
            pending = new PendingRequest { Request = request, Handler = callback, PostToContext = postToContext, Timer = Stopwatch.StartNew(), Context = SynchronizationContext.Current ?? syncContext, Url = url, Payload = null };
            IAsyncResult asyncResult = request.BeginGetResponse(new AsyncCallback(OnResponse), pending);
            // If the response handle isn't signaled within 30000 ms, AbortOnTimeout runs with
            // timedOut true, once only. Its delegate is built on first use and cached in a static
            // field.
            pending.RegisteredWait = ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, TimeoutHandler.RequestTimeoutCallback ?? (TimeoutHandler.RequestTimeoutCallback = new WaitOrTimerCallback(TimeoutHandler.Instance.AbortOnTimeout)), pending, 30000, true);
        }
        catch (Exception)
        {
            // Failures after pending exists go through Complete, so a racing timeout or response
            // still delivers only once. Earlier failures use DeliverResult.
            if (pending != null)
            {
                pending.Complete(string.Empty);
                return;
            }
            DeliverResult(callback, string.Empty, postToContext);
        }
    }
    public void StartPost(string url, bool postToContext, string body, Action<string, bool> callback)
    {
        RequestBodyState bodyState = new RequestBodyState { Owner = this };
        PendingRequest pending = null;
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = StringDecoder2.ResolveString(1901980335);
            request.ContentType = StringDecoder2.ResolveString(1901975461);
            request.ReadWriteTimeout = 30000;
            request.ProtocolVersion = HttpVersion.Version11;
            request.KeepAlive = true;
            request.ServicePoint.Expect100Continue = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            ServicePoint servicePoint = ServicePointManager.FindServicePoint(request.RequestUri);
            servicePoint.ConnectionLeaseTimeout = 300000;
            servicePoint.SetTcpKeepAlive(true, 30000, 5000);
            servicePoint.UseNagleAlgorithm = false;
            // Headers are computed from the raw body text. A null body counts as empty for headers
            // and content, but Payload keeps the null.
            RequestHeaders.ApplyHeaders(request, body ?? string.Empty, StringDecoder2.ResolveString(1901975517));
            bodyState.Body = System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty);
            request.ContentLength = bodyState.Body.Length;
            pending = new PendingRequest { Request = request, Handler = callback, PostToContext = postToContext, Timer = Stopwatch.StartNew(), Context = SynchronizationContext.Current ?? syncContext, Url = url, Payload = body };
            // No 30-second wait covers getting the request stream; the timeout is armed in
            // OnRequestStream only after the body is written.
            request.BeginGetRequestStream(new AsyncCallback(bodyState.OnRequestStream), pending);
        }
        catch (Exception)
        {
            if (pending != null)
            {
                pending.Complete(string.Empty);
                return;
            }
            DeliverResult(callback, string.Empty, postToContext);
        }
    }
    /// <summary>
    /// Serves both paths. A success body is read whole as UTF-8. For an HTTP error status the body
    /// is taken from the WebException and delivered the same way, so the arguments alone don't show
    /// which case occurred. A name resolution failure skips Complete and queues RetryWithDns.
    /// </summary>
    private void OnResponse(IAsyncResult result)
    {
        RetryState retry = new RetryState { Owner = this, State = (PendingRequest)result.AsyncState };
        string text = string.Empty;
        try
        {
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)retry.State.Request.EndGetResponse(result))
            using (System.IO.Stream stream = response.GetResponseStream())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            retry.State.Complete(text);
        }
        catch (WebException webException)
        {
            if (webException.Status == WebExceptionStatus.NameResolutionFailure)
            {
                ThreadPool.QueueUserWorkItem(retry.RetryFromState);
                return;
            }
            string errorText = string.Empty;
            System.Net.HttpWebResponse errorResponse = webException.Response as System.Net.HttpWebResponse;
            if (errorResponse != null)
            {
                try
                {
                    using (System.IO.Stream stream = errorResponse.GetResponseStream())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        errorText = reader.ReadToEnd();
                    }
                }
                catch
                {
                    errorText = string.Empty;
                }
            }
            // After a timeout abort, EndGetResponse throws with no response, and this call is
            // ignored because the timeout already completed the request.
            retry.State.Complete(errorText);
        }
        catch (Exception)
        {
            retry.State.Complete(string.Empty);
        }
    }
    /// <summary>
    /// Repeats the request through DnsHttpClient.RequestUrl with a 30000 timeout. For a request
    /// with a payload, an HttpWebRequest is built only so ApplyHeaders can compute headers, and
    /// those whose names start with the resolved prefix are copied; that request is not sent.
    /// Without a payload, an empty dictionary is passed. A null reply is delivered as empty.
    /// </summary>
    private void RetryWithDns(PendingRequest pending)
    {
        try
        {
            HttpWebRequest request;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (pending.Payload != null)
            {
                request = (HttpWebRequest)WebRequest.Create(pending.Url);
                request.Method = StringDecoder2.ResolveString(1901980335);
                request.ContentType = StringDecoder2.ResolveString(1901975461);
                RequestHeaders.ApplyHeaders(request, pending.Payload, StringDecoder2.ResolveString(1901975517));
                foreach (string key in request.Headers.AllKeys)
                {
                    if (key.StartsWith(StringDecoder2.ResolveString(1901975520), StringComparison.OrdinalIgnoreCase))
                    {
                        headers[key] = request.Headers[key];
                    }
                }
            }
            string method = pending.Payload != null ? StringDecoder2.ResolveString(1901980335) : StringDecoder2.ResolveString(1901980305);
            string response = DnsHttpClient.RequestUrl(pending.Url, method, pending.Payload, headers, 30000);
            pending.Complete(response ?? string.Empty);
        }
        catch
        {
            pending.Complete(string.Empty);
        }
    }
    /// <summary>
    /// Runs only when a request failed before its PendingRequest existed. It posts to the static
    /// captured context, never the current one, and otherwise calls on this thread. Exceptions from
    /// the callback or from Post are swallowed.
    /// </summary>
    private static void DeliverResult(Action<string, bool> callback, string message, bool postToContext)
    {
        CallbackDispatcher dispatcher = new CallbackDispatcher { Callback = callback, Message = message, PostToContext = postToContext };
        if (dispatcher.Callback == null)
        {
            return;
        }
        try
        {
            if (dispatcher.PostToContext && syncContext != null)
            {
                syncContext.Post(new SendOrPostCallback(dispatcher.InvokeSafely), null);
                return;
            }
            dispatcher.Callback(dispatcher.Message, dispatcher.PostToContext);
        }
        catch { }
    }
    /// <summary>
    /// Shared by all instances and written only by CaptureSyncContext.
    /// </summary>
    private static SynchronizationContext syncContext;
    private sealed class RetryState
    {
        public WebRequestClient Owner;
        public PendingRequest State;
        internal void RetryFromState(object state)
        {
            Owner.RetryWithDns(State);
        }
    }
    private sealed class CallbackDispatcher
    {
        public Action<string, bool> Callback;
        public string Message;
        public bool PostToContext;
        internal void InvokeSafely(object state)
        {
            try
            {
                Callback(Message, PostToContext);
            }
            catch { }
        }
    }
    private sealed class RequestBodyState
    {
        public WebRequestClient Owner;
        public byte[] Body;
        /// <summary>
        /// Writes the whole body, then starts the response and arms a 30-second wait like
        /// StartGet's. A name resolution failure queues RetryWithDns, and any other exception
        /// delivers an empty string.
        /// </summary>
        internal void OnRequestStream(IAsyncResult result)
        {
            PostRetryState retry = new PostRetryState { BodyState = this, State = (PendingRequest)result.AsyncState };
            try
            {
                using (System.IO.Stream stream = retry.State.Request.EndGetRequestStream(result))
                {
                    stream.Write(Body, 0, Body.Length);
                }
                IAsyncResult asyncResult = retry.State.Request.BeginGetResponse(new AsyncCallback(Owner.OnResponse), retry.State);
                retry.State.RegisteredWait = ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, TimeoutHandler.BodyTimeoutCallback ?? (TimeoutHandler.BodyTimeoutCallback = new WaitOrTimerCallback(TimeoutHandler.Instance.AbortOnBodyTimeout)), retry.State, 30000, true);
            }
            catch (Exception exception)
            {
                if (exception is WebException webException && webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    ThreadPool.QueueUserWorkItem(retry.RetryAfterBody);
                    return;
                }
                retry.State.Complete(string.Empty);
            }
        }
    }
    /// <summary>
    /// Holds per-request state. The starting call, OnResponse, the timeout callbacks and the DNS
    /// retry can each reach Complete, on different threads.
    /// </summary>
    private sealed class PendingRequest
    {
        public HttpWebRequest Request;
        public Action<string, bool> Handler;
        public bool PostToContext;
        public Stopwatch Timer;
        public SynchronizationContext Context;
        public RegisteredWaitHandle RegisteredWait;
        private int completed;
        public string Url;
        public string Payload;
        public void Complete(string text)
        {
            string result = text;
            // Makes completion one-shot: the first of response, error, timeout or retry delivers,
            // and later calls return. For example, a timeout that completes with empty text turns
            // the later OnResponse completion into a no-op.
            if (Interlocked.Exchange(ref completed, 1) != 0)
            {
                return;
            }
            try
            {
                RegisteredWaitHandle waitHandle = RegisteredWait;
                RegisteredWait = null;
                if (waitHandle != null)
                {
                    // Unregistering stops a pending timeout from firing; passing null means it
                    // doesn't wait for a callback that is already running.
                    waitHandle.Unregister(null);
                }
            }
            catch { }
            Timer?.Stop();
            // If Post throws, delivery falls back to the current thread so the handler still runs
            // once.
            if (PostToContext && Context != null)
            {
                try
                {
                    Context.Post
                    (
                        delegate (object state)
                        {
                            Deliver(result);
                        },
                        null
                    );
                }
                catch
                {
                    Deliver(result);
                }
                return;
            }
            Deliver(result);
        }
        private void Deliver(string text)
        {
            try
            {
                // Null text becomes empty, and handler exceptions are swallowed so none escape
                // onto a pool thread.
                Handler?.Invoke(text ?? string.Empty, PostToContext);
            }
            catch (Exception) { }
        }
    }
    [System.Serializable]
    private sealed class TimeoutHandler
    {
        public static readonly TimeoutHandler Instance = new TimeoutHandler();
        public static WaitOrTimerCallback RequestTimeoutCallback;
        public static WaitOrTimerCallback BodyTimeoutCallback;
        /// <summary>
        /// A signal before 30 s calls this with timedOut false, and it returns. Otherwise Abort
        /// makes the outstanding EndGetResponse throw, and the empty Complete here wins the
        /// one-shot race.
        /// </summary>
        internal void AbortOnTimeout(object state, bool timedOut)
        {
            if (!timedOut)
            {
                return;
            }
            PendingRequest pending = (PendingRequest)state;
            try
            {
                pending.Request?.Abort();
            }
            catch { }
            pending.Complete(string.Empty);
        }
        /// <summary>
        /// Behaves like AbortOnTimeout for waits armed after a body write, through its own cached
        /// delegate.
        /// </summary>
        internal void AbortOnBodyTimeout(object state, bool timedOut)
        {
            if (!timedOut)
            {
                return;
            }
            PendingRequest pending = (PendingRequest)state;
            try
            {
                pending.Request?.Abort();
            }
            catch { }
            pending.Complete(string.Empty);
        }
    }
    private sealed class PostRetryState
    {
        public PendingRequest State;
        public RequestBodyState BodyState;
        /// <summary>
        /// Runs on a pool thread after OnRequestStream saw a name resolution failure, and reaches
        /// RetryWithDns through the body state's owner.
        /// </summary>
        internal void RetryAfterBody(object state)
        {
            BodyState.Owner.RetryWithDns(State);
        }
    }
}

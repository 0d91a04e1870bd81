/*
 * Adds a proxy handshake over an ordinary asynchronous socket, so callers can use it wherever an
 * IAsyncSocket is expected. BeginConnect and EndConnect only open the TCP connection to the proxy.
 * BeginBind must come afterwards: it sends a text request naming the destination and hands the
 * socket to a PatternScanner, which reports the proxy's response line by line. The status line
 * decides whether the tunnel counts as established. The caller's callback runs once the response
 * is complete, and EndBind then rethrows any error recorded on the way.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class HttpProxySocket : IAsyncSocket
{
        /// <summary>
        /// Used on the first response line only, where capture group 2 is compared with the
        /// expected status value.
        /// </summary>
        private static readonly Regex statusLineRegex = new Regex(StringDecoder2.ResolveString(1901896622),
                                                       RegexOptions.Compiled);
        private EndPoint remoteEndPoint;
        private EndPoint boundEndPoint;

        /// <summary>
        /// Counts the response lines handled so far, so a value of 0 means the next line is treated
        /// as the status line.
        /// </summary>
        private int lineCount;

        /// <summary>
        /// Set only when the status line matches and its group 2 equals the expected value;
        /// OnResponseComplete treats false as failure.
        /// </summary>
        private bool connected;

        public EndPoint GetLocalEndPoint()
        {
            return socket.GetLocalEndPoint();
        }

        public EndPoint GetRemoteEndPoint()
        {
            return remoteEndPoint;
        }
        private void SetRemoteEndPoint(EndPoint value)
        {
            remoteEndPoint = value;
        }

        public EndPoint GetBoundEndPoint()
        {
            return boundEndPoint;
        }
        private void SetBoundEndPoint(EndPoint value)
        {
            boundEndPoint = value;
        }

        /// <summary>
        /// Every send, receive, shutdown and close call is passed straight through to this inner
        /// socket.
        /// </summary>
        private readonly AsyncSocket socket = new AsyncSocket();

        public void BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            // The target is stored before the connect starts, so GetRemoteEndPoint already reports
            // it while the connect is pending.
            SetRemoteEndPoint(remoteEP);
            socket.BeginConnect(remoteEP, callback, state);
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            socket.EndConnect(asyncResult);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
        }

        /// <summary>
        /// Sends on the inner socket, so the connection to the proxy must already be finished
        /// through EndConnect.
        /// </summary>
        public void BeginBind(EndPoint destination, AsyncCallback callback, object state)
        {
            SetBoundEndPoint(destination);
            // The destination is inserted through the format string using its string form, and the
            // request is sent as UTF-8.
            string request = string.Format(StringDecoder2.ResolveString(1901896652), destination);
            byte[] data = Encoding.UTF8.GetBytes(request);
            HttpProxySocket.ConnectState connectState = new HttpProxySocket.ConnectState();
            connectState.SetCallback(callback);
            connectState.SetState(state);
            // The ConnectState carries the caller's callback and state through the send, the scan
            // of the response and the final callback.
            socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(OnConnectRequestSent), connectState);
        }

        public void EndBind(IAsyncResult asyncResult)
        {
            // Only works with the ProxyAsyncResult this class passed to the callback; any other
            // IAsyncResult fails the cast.
            HttpProxySocket.ConnectState context = ((HttpProxySocket.ProxyAsyncResult)asyncResult).context;
            if (context.GetError() != null)
            {
                throw context.GetError();
            }
        }

        public void BeginSend(byte[] data, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            socket.BeginSend(data, offset, size, flags, callback, state);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return socket.EndSend(asyncResult);
        }

        public void BeginReceive(byte[] data, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            socket.BeginReceive(data, offset, size, flags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return socket.EndReceive(asyncResult);
        }

        public void Shutdown(SocketShutdown how)
        {
            socket.Shutdown(how);
        }

        public void Close()
        {
            socket.Close();
        }

        private void OnConnectRequestSent(IAsyncResult result)
        {
            HttpProxySocket.ConnectState context = (HttpProxySocket.ConnectState)result.AsyncState;
            try
            {
                socket.EndSend(result);
                // The ProxyAsyncResult is given as scanner state so that the line, error and
                // completion callbacks below can recover the shared ConnectState.
                _ = new PatternScanner(socket, new Func<string, object, bool>(OnResponseLine), new Action<Exception, object>(OnResponseError), new Action<byte[], int, int, object>(OnResponseComplete), Encoding.UTF8, StringDecoder2.ResolveString(1901978042), 1024, new HttpProxySocket.ProxyAsyncResult(result, context));
            }
            catch (Exception ex)
            {
                context.SetError(ex);
                // If sending or starting the scan fails, the caller is called back at once with
                // the error stored, so EndBind rethrows it.
                context.GetCallback()?.Invoke(new HttpProxySocket.ProxyAsyncResult(result, context));
            }
        }

        private void OnResponseComplete(byte[] data, int offset, int count, object state)
        {
            HttpProxySocket.ProxyAsyncResult proxyResult = (HttpProxySocket.ProxyAsyncResult)state;
            // A response that ends without an accepted status line becomes an error here, even
            // when the scanner reported no error.
            if (proxyResult.context.GetError() == null && !connected)
            {
                proxyResult.context.SetError(new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835))));
            }
            proxyResult.context.GetCallback()?.Invoke(proxyResult);
        }

        private void OnResponseError(Exception error, object state)
        {
            ((HttpProxySocket.ProxyAsyncResult)state).context.SetError(error);
        }

        private bool OnResponseLine(string line, object state)
        {
            // For example, a first line whose group 2 differs from the expected value returns true
            // at once. A matching value sets connected, and each later non-empty line returns
            // false. The first empty line after that returns true. A first line that does not
            // match the pattern at all still advances lineCount.
            if (lineCount == 0)
            {
                Match match = statusLineRegex.Match(line);
                if (match.Success)
                {
                    string value = match.Groups[2].Value;
                    if (StringDecoder2.ResolveString(1901982703) != value)
                    {
                        return true;
                    }
                    connected = true;
                }
            }
            else if (string.IsNullOrEmpty(line))
            {
                return true;
            }
            lineCount++;
            return false;
        }

        /// <summary>
        /// Shared context for one bind: the caller's callback and state, plus the error that
        /// EndBind rethrows.
        /// </summary>
        private sealed class ConnectState
        {
            private AsyncCallback callback;
            private Object state;
            public Int32 expectedLength;

            private Exception error;

            public AsyncCallback GetCallback()
            {
                return callback;
            }
            
            public void SetCallback(AsyncCallback value)
            {
                callback = value;
            }
            
            public Object GetState()
            {
                return state;
            }
            
            public void SetState(Object value)
            {
                state = value;
            }
            
            public Exception GetError()
            {
                return error;
            }
            
            public void SetError(Exception value)
            {
                error = value;
            }

        }

        /// <summary>
        /// Wraps the inner socket's result for the caller. Completion and the wait handle come from
        /// the inner result, while AsyncState returns the caller's own state object.
        /// </summary>
        private sealed class ProxyAsyncResult : IAsyncResult
        {
            public readonly HttpProxySocket.ConnectState context;
            private readonly IAsyncResult inner;

            public ProxyAsyncResult(IAsyncResult inner, HttpProxySocket.ConnectState context)
            {
                this.inner = inner;
                this.context = context;
            }

            public Boolean IsCompleted
            {
                get
                {
                    return inner.IsCompleted;
                }
            }
            
            public WaitHandle AsyncWaitHandle
            {
                get
                {
                    return inner.AsyncWaitHandle;
                }
            }
            
            public Object AsyncState
            {
                get
                {
                    return context.GetState();
                }
            }
            
            public Boolean CompletedSynchronously
            {
                get
                {
                    return inner.CompletedSynchronously;
                }
            }

        }

}

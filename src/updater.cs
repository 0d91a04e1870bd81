/*
 * Groups several helpers used by the client. UpdateChecker loads an XML update description and
 * compares its version with the running product version. LocalMessenger passes lines of text
 * between processes over a loopback TCP port, raising an event for each connection it accepts.
 * DispatchHelper sends error notices to the WPF UI thread, and VpnHelper turns an account and
 * server entry into the service manager's profile types. The file also holds a plain settings
 * object, a SOCKS5 client socket that performs its handshake inside the connect and bind calls,
 * and a fixed-size check box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

internal sealed class UpdateChecker
{
    /// <summary>
    /// Stays null when the document fails to load or has no matching element, and every accessor
    /// below checks for that.
    /// </summary>
    private XmlNode updateNode;
    private Form owner;

    public UpdateChecker(bool silent, Form owner)
    {
        LoadUpdateInfo(silent);
        this.owner = owner;
    }

    /// <summary>
    /// Only web and XML parsing failures are caught. In either case a message is shown unless
    /// silent is set, and updateNode keeps its previous value.
    /// </summary>
    public void LoadUpdateInfo(bool silent)
    {
        XmlDocument document;
        try
        {
            document = new XmlDocument();
            document.Load(XmlReader.Create(StringDecoder2.ResolveString(1902101452)));
        }
        catch (WebException ex)
        {
            if (!silent)
            {
                MessageDialog2.Show(owner, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1902101490)) + StringDecoder2.ResolveString(1901983872) + ex.Message, MessageBoxIcon.Hand);
            }
            return;
        }
        catch (XmlException ex)
        {
            if (!silent)
            {
                MessageDialog2.Show(owner, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1902101252)) + StringDecoder2.ResolveString(1901983872) + ex.Message, MessageBoxIcon.Hand);
            }
            return;
        }
        // SelectSingleNode gives null when the element is missing, so IsUnavailable then reports
        // true.
        updateNode = document.DocumentElement.SelectSingleNode(StringDecoder2.ResolveString(1902101293));
    }

    public bool IsUnavailable()
    {
        return updateNode == null;
    }

    public bool IsUpdateAvailable()
    {
        // A null version, from an unavailable or malformed document, means no update.
        string version = GetLatestVersion();
        if (version == null)
        {
            return false;
        }
        return IsNewerVersion(version);
    }

    public string GetLatestVersion()
    {
        if (updateNode == null)
        {
            return null;
        }
        string text;
        try
        {
            // A missing child element makes SelectSingleNode return null, and reading InnerText on
            // it throws the NullReferenceException caught below. That message is shown even in
            // silent mode.
            text = updateNode.SelectSingleNode(StringDecoder2.ResolveString(1902101315)).InnerText;
        }
        catch (NullReferenceException)
        {
            MessageDialog2.Show(owner, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1902101330)), MessageBoxIcon.Hand);
            return null;
        }
        return text;
    }

    public string GetDownloadUrl()
    {
        if (updateNode == null)
        {
            return null;
        }
        try
        {
            // Same lookup pattern as GetLatestVersion, but for the download location element.
            return updateNode.SelectSingleNode(StringDecoder2.ResolveString(1902101370)).InnerText;
        }
        catch (NullReferenceException)
        {
            MessageDialog2.Show(owner, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1902101330)), MessageBoxIcon.Hand);
            return null;
        }
    }

    private static bool IsNewerVersion(string version)
    {
        int index;
        int remoteIndex;
        int currentIndex;
        int[] current;
        int[] remote;
        string[] currentParts = Application.ProductVersion.Split(new char[] { '.' });
        string[] remoteParts = version.Split(new char[] { '.' });
        // GetUpperBound(0) + 1 is the number of parts, so each int array matches its string array.
        current = new int[currentParts.GetUpperBound(0) + 1];
        remote = new int[remoteParts.GetUpperBound(0) + 1];
        for (remoteIndex = 0; remoteIndex <= remoteParts.GetUpperBound(0); remoteIndex++)
        {
            if (!int.TryParse(remoteParts[remoteIndex], out remote[remoteIndex]))
            {
                return false;
            }
        }
        for (currentIndex = 0; currentIndex <= currentParts.GetUpperBound(0); currentIndex++)
        {
            if (!int.TryParse(currentParts[currentIndex], out current[currentIndex]))
            {
                return false;
            }
        }
        for (index = 0; index <= Math.Min(current.GetUpperBound(0), remote.GetUpperBound(0)); index++)
        {
            if (remote[index] > current[index])
            {
                return true;
            }
            if (current[index] > remote[index])
            {
                return false;
            }
        }
        return false;
    }
}

internal sealed class LocalMessenger
{
    /// <summary>
    /// Combined handler list. It is changed only through the compare-exchange loops below and is
    /// read without locking by OnAcceptClient.
    /// </summary>
    private EventHandler<LocalMessenger.MessageReceivedEventArgs> messageReceived;
    private TcpListener listener;
    private int port;
    private bool listening;

    public LocalMessenger(int port)
    {
        this.port = port;
    }

    /// <summary>
    /// Lock-free add: if another thread replaced the delegate between the read and the swap,
    /// CompareExchange returns the newer value and the loop combines again.
    /// </summary>
    public void AddMessageHandler(EventHandler<LocalMessenger.MessageReceivedEventArgs> handler)
    {
        EventHandler<LocalMessenger.MessageReceivedEventArgs> current = messageReceived;
        EventHandler<LocalMessenger.MessageReceivedEventArgs> previous;
        do
        {
            previous = current;
            EventHandler<LocalMessenger.MessageReceivedEventArgs> combined = (EventHandler<LocalMessenger.MessageReceivedEventArgs>)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref messageReceived, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Mirrors AddMessageHandler, using Delegate.Remove. Removing a handler that is not present
    /// leaves the list unchanged.
    /// </summary>
    public void RemoveMessageHandler(EventHandler<LocalMessenger.MessageReceivedEventArgs> handler)
    {
        EventHandler<LocalMessenger.MessageReceivedEventArgs> current = messageReceived;
        EventHandler<LocalMessenger.MessageReceivedEventArgs> previous;
        do
        {
            previous = current;
            EventHandler<LocalMessenger.MessageReceivedEventArgs> remaining = (EventHandler<LocalMessenger.MessageReceivedEventArgs>)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref messageReceived, remaining, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Connects to the loopback address on the configured port and writes each line followed by a
    /// newline. Closing the writer flushes the lines before the client closes. Returns false when
    /// the connection fails with a SocketException, for example when nothing is listening.
    /// </summary>
    public bool TrySend(string[] lines)
    {
        TcpClient client;
        bool sent;
        try
        {
            client = new TcpClient();
            client.Connect(new IPEndPoint(IPAddress.Loopback, port));
            StreamWriter writer = new StreamWriter(client.GetStream());
            foreach (string line in lines)
            {
                writer.WriteLine(line);
            }
            writer.Close();
            client.Close();
            sent = true;
        }
        catch (SocketException)
        {
            sent = false;
        }
        catch (ApplicationException)
        {
            sent = false;
        }
        return sent;
    }

    /// <summary>
    /// Starts a single asynchronous accept. Later accepts are queued one at a time by
    /// OnAcceptClient, so only one connection is handled at a time.
    /// </summary>
    public void StartListening()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        if (!listening)
        {
            listener.Start();
            listener.BeginAcceptTcpClient(new AsyncCallback(OnAcceptClient), null);
            listening = true;
        }
    }

    /// <summary>
    /// Reads lines until the sender closes the stream, then raises the event once with all of them
    /// on the thread that completed the accept.
    /// </summary>
    private void OnAcceptClient(IAsyncResult result)
    {
        try
        {
            TcpClient client = listener.EndAcceptTcpClient(result);
            StreamReader reader = new StreamReader(client.GetStream());
            List<string> lines = new List<string>();
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                // Lines are only collected while a handler is attached. Without one, the stream is
                // still read to the end but the lines are dropped.
                if (messageReceived != null)
                {
                    lines.Add(line);
                }
            }
            messageReceived?.Invoke(this, new LocalMessenger.MessageReceivedEventArgs(lines.ToArray()));
            reader.Close();
            client.Close();
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        // An IOException on one connection does not stop the listener: the next accept is still
        // queued while listening is true.
        if (listening)
        {
            try
            {
                listener.BeginAcceptTcpClient(new AsyncCallback(OnAcceptClient), null);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// The flag is cleared before Stop, so a callback completing afterwards does not queue another
    /// accept.
    /// </summary>
    public void StopListening()
    {
        listening = false;
        listener.Stop();
    }

    /// <summary>
    /// Carries the lines received from one connection, in the order they arrived.
    /// </summary>
    public sealed class MessageReceivedEventArgs : EventArgs
    {
        private string[] lines;

        public MessageReceivedEventArgs(string[] lines)
        {
            this.lines = lines;
        }

        public string[] GetLines()
        {
            return lines;
        }
    }
}

internal static class DispatchHelper
{
    /// <summary>
    /// Codes that ErrorMapping says need no notice are dropped. Any exception during lookup or
    /// dispatch is swallowed, so the call never throws.
    /// </summary>
    public static void Dispatch(ErrorCode code)
    {
        try
        {
            DispatchHelper.DispatchState dispatchState = new DispatchHelper.DispatchState();
            if (!ErrorMapping.ShouldNotify(code))
            {
                return;
            }
            dispatchState.state = ErrorMapping.GetErrorInfo(code);
            InvokeOnUiThread(new Action(dispatchState.Apply));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the action directly when there is no WPF application or when already on its dispatcher
    /// thread. Otherwise it queues the action with BeginInvoke and returns without waiting. Only
    /// the no-dispatcher path swallows the action's exceptions.
    /// </summary>
    private static void InvokeOnUiThread(Action action)
    {
        if (action == null)
        {
            return;
        }
        System.Windows.Application application = System.Windows.Application.Current;
        System.Windows.Threading.Dispatcher dispatcher = application != null ? application.Dispatcher : null;
        if (dispatcher == null)
        {
            try
            {
                action.Invoke();
            }
            catch
            {
            }
            return;
        }
        if (dispatcher.CheckAccess())
        {
            action.Invoke();
            return;
        }
        dispatcher.BeginInvoke(action, Array.Empty<object>());
    }

    private sealed class DispatchState
    {
        public ErrorMapping.ErrorDisplay state;

        public DispatchState()
        {
        }

        /// <summary>
        /// Recoverable errors go to ReportError and all other errors to ReportInfo, with the same
        /// title and message.
        /// </summary>
        internal void Apply()
        {
            if (state.IsRecoverable)
            {
                EventReporter.ReportError(state.Title, state.Message);
                return;
            }
            EventReporter.ReportInfo(state.Title, state.Message);
        }
    }
}

internal static class VpnHelper
{
    /// <summary>
    /// The private key, public key and allocated addresses must all be non-blank; the preshared key
    /// is optional.
    /// </summary>
    public static bool IsConfigValid(VpnAccount account)
    {
        if (account == null)
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(account.wg_private_key) && !string.IsNullOrWhiteSpace(account.wg_public_key) && !string.IsNullOrWhiteSpace(account.wg_allocated_ips);
    }

    public static OpenVpnServiceManager.PackageInfo ToWgConfig(VpnAccount account)
    {
        if (!IsConfigValid(account))
        {
            return null;
        }
        // PackageInfo's property names do not describe these values: Title holds the private key,
        // LegacyTitle the preshared key, Version the public key, and Publisher the allocated
        // addresses.
        return new OpenVpnServiceManager.PackageInfo()
        {
            Title = account.wg_private_key,
            LegacyTitle = account.wg_preshared_key,
            Version = account.wg_public_key,
            Publisher = account.wg_allocated_ips
        };
    }

    public static OpenVpnServiceManager.ConfigOptions BuildClientInfo()
    {
        // Fills the options from the global AppSettings instance: Device from the login name,
        // Description from the device name, MtuSize from the local port, and KeepAliveInterval
        // from the delay seconds.
        OpenVpnServiceManager.ConfigOptions options = new OpenVpnServiceManager.ConfigOptions();
        options.Device = AppSettings.GetInstance().GetLoginName();
        options.Description = AppSettings.GetInstance().GetDeviceName();
        options.MtuSize = AppSettings.GetInstance().GetLocalPort();
        options.KeepAliveInterval = AppSettings.GetInstance().GetDelaySeconds();
        return options;
    }

    public static OpenVpnServiceManager.VpnProfile ToWgServer(ServerEntry2 server)
    {
        if (server == null)
        {
            return null;
        }
        // A port of zero or below falls back to 51820.
        int port = server.port > 0 ? server.port : 51820;
        string address = (server.mAddress ?? string.Empty).Trim();
        // An address that already contains the separator is used as given. Otherwise the separator
        // and port are appended, so an entry with port 0 ends in 51820.
        string endpoint = address.Contains(StringDecoder2.ResolveString(1901984026)) ? address : address + StringDecoder2.ResolveString(1901984026) + port.ToString();
        // A blank gateway falls back to the trimmed server address.
        string gateway = string.IsNullOrWhiteSpace(server.gateway_ip) ? address : server.gateway_ip.Trim();
        return new OpenVpnServiceManager.VpnProfile()
        {
            Id = 0,
            Name = server.mName ?? string.Empty,
            Remote = server.mCountry ?? string.Empty,
            ConfigFile = endpoint,
            Credentials = gateway
        };
    }

    /// <summary>
    /// Checks the account first, then the server, and stores a separate error text for each
    /// failure. The result is whatever InstallProfile returns, and any exception becomes false with
    /// a general error text.
    /// </summary>
    public static bool TryConnect(VpnAccount account, ServerEntry2 server, out string error)
    {
        error = null;
        if (!IsConfigValid(account))
        {
            error = StringDecoder2.ResolveString(1902085683);
            return false;
        }
        if (server == null)
        {
            error = StringDecoder2.ResolveString(1902085709);
            return false;
        }
        try
        {
            OpenVpnServiceManager.PackageInfo config = ToWgConfig(account);
            OpenVpnServiceManager.ConfigOptions options = BuildClientInfo();
            bool connected = OpenVpnServiceManager.InstallProfile(ToWgServer(server), config, options);
            if (!connected)
            {
                error = StringDecoder2.ResolveString(1902085725);
            }
            return connected;
        }
        catch (Exception)
        {
            error = StringDecoder2.ResolveString(1902085730);
            return false;
        }
    }

    public static bool IsConnected()
    {
        try
        {
            // Returns whatever OpenVpnServiceManager.Disconnect reports, or false when it throws.
            return OpenVpnServiceManager.Disconnect();
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void GetTransferStats(out long received, out long sent)
    {
        // Both totals start at zero, so callers get zeros if the stats call throws before
        // assigning them.
        received = 0L;
        sent = 0L;
        try
        {
            OpenVpnServiceManager.GetTrafficTotals(out received, out sent);
        }
        catch (Exception)
        {
        }
    }

    public static void Disconnect()
    {
        try
        {
            // Exceptions from removing the services are swallowed, so this call never throws.
            OpenVpnServiceManager.RemoveStaleServices();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Plain settings values with no validation. Auto-connect starts as true, the strings as null and
/// the port as 0.
/// </summary>
public sealed class AppSettings2
{
    private string endpoint;
    private int port;
    private string apiKey;
    private string token;
    private string language;
    private bool autoConnect = true;

    public AppSettings2()
    {
    }

    public string GetEndpoint()
    {
        return endpoint;
    }

    public void SetEndpoint(string value)
    {
        endpoint = value;
    }

    public int GetPort()
    {
        return port;
    }

    public void SetPort(int value)
    {
        port = value;
    }

    public string GetApiKey()
    {
        return apiKey;
    }

    public void SetApiKey(string value)
    {
        apiKey = value;
    }

    public string GetToken()
    {
        return token;
    }

    public void SetToken(string value)
    {
        token = value;
    }

    public string GetLanguage()
    {
        return language;
    }

    public void SetLanguage(string value)
    {
        language = value;
    }

    public bool GetAutoConnect()
    {
        return autoConnect;
    }

    public void SetAutoConnect(bool value)
    {
        autoConnect = value;
    }
}

/// <summary>
/// SOCKS5 client over an inner socket. BeginConnect opens the TCP connection and sends the
/// no-authentication greeting, and the caller's callback runs only after the proxy's two-byte reply
/// is checked. BeginBind then sends the connect request for the destination and reads the reply
/// header and the bound address. Both steps share the ConnectState pattern, and their End methods
/// rethrow any recorded error.
/// </summary>
public sealed class Socks5Socket : IAsyncSocket
{
    private EndPoint remoteEndPoint;
    private EndPoint boundEndPoint;
    private readonly AsyncSocket socket = new AsyncSocket();
    /// <summary>
    /// Reply buffer for the handshake. Its 22 bytes cover the largest read here, 18 bytes for an
    /// IPv6 bound address and port.
    /// </summary>
    private readonly byte[] buffer = new byte[22];

    public Socks5Socket()
    {
    }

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

    public void BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
    {
        Socks5Socket.ConnectState connectState = new Socks5Socket.ConnectState();
        connectState.SetCallback(callback);
        connectState.SetState(state);
        SetRemoteEndPoint(remoteEP);
        socket.BeginConnect(remoteEP, new AsyncCallback((IAsyncResult result) =>
        {
            Socks5Socket.ConnectState context = (Socks5Socket.ConnectState)result.AsyncState;
            try
            {
                socket.EndConnect(result);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                // Greeting bytes: version 5, one method offered, and method 0 for no
                // authentication.
                byte[] greeting = new byte[] { 5, 1, 0 };
                socket.BeginSend(greeting, 0, greeting.Length, SocketFlags.None, new AsyncCallback(OnGreetingSent), context);
            }
            catch (Exception ex)
            {
                context.SetError(ex);
                context.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(result, context));
            }
        }), connectState);
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
        Socks5Socket.ConnectState context = ((Socks5Socket.ProxyAsyncResult)asyncResult).context;
        if (context.GetError() != null)
        {
            throw context.GetError();
        }
    }

    public void BeginBind(EndPoint destination, AsyncCallback callback, object state)
    {
        SetBoundEndPoint(destination);
        byte[] request = null;
        byte addressType = 0;
        int port;
        DnsEndPoint dnsEndPoint = destination as DnsEndPoint;
        if (dnsEndPoint != null)
        {
            addressType = 3;
            Encoding encoding = Encoding.UTF8;
            int hostLength = encoding.GetByteCount(dnsEndPoint.Host);
            // Layout for a host name: four header bytes, a one-byte length, the UTF-8 host and two
            // port bytes. A 9-byte host gives 16 bytes.
            request = new byte[5 + hostLength + 2];
            request[4] = (byte)hostLength;
            encoding.GetBytes(dnsEndPoint.Host, 0, dnsEndPoint.Host.Length, request, 5);
            port = dnsEndPoint.Port;
        }
        else
        {
            switch (GetBoundEndPoint().AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    // 10 bytes means four header bytes, a 4-byte IPv4 address and two port bytes.
                    // The IPv6 case uses 4 + 16 + 2 = 22.
                    request = new byte[10];
                    addressType = 1;
                    break;
                case AddressFamily.InterNetworkV6:
                    request = new byte[22];
                    addressType = 4;
                    break;
                default:
                    throw new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835)));
            }
            port = ((IPEndPoint)GetBoundEndPoint()).Port;
            // Copies the address into the bytes between the four-byte header and the two-byte
            // port.
            Array.Copy(((IPEndPoint)GetBoundEndPoint()).Address.GetAddressBytes(), 0, request, 4, request.Length - 4 - 2);
        }
        request[0] = 5;
        request[1] = 1;
        request[2] = 0;
        request[3] = addressType;
        // The port is written high byte first, so 443 becomes bytes 1 and 187.
        request[request.Length - 2] = (byte)(port >> 8);
        request[request.Length - 1] = (byte)port;
        Socks5Socket.ConnectState connectState = new Socks5Socket.ConnectState();
        connectState.SetCallback(callback);
        connectState.SetState(state);
        socket.BeginSend(request, 0, request.Length, SocketFlags.None, new AsyncCallback(OnRequestSent), connectState);
    }

    public void EndBind(IAsyncResult asyncResult)
    {
        Socks5Socket.ConnectState context = ((Socks5Socket.ProxyAsyncResult)asyncResult).context;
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

    private void OnGreetingSent(IAsyncResult result)
    {
        Socks5Socket.ConnectState context = (Socks5Socket.ConnectState)result.AsyncState;
        try
        {
            socket.EndSend(result);
            socket.BeginReceive(buffer, 0, 2, SocketFlags.None, new AsyncCallback(OnGreetingReply), context);
        }
        catch (Exception ex)
        {
            context.SetError(ex);
            context.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(result, context));
        }
    }

    private void OnGreetingReply(IAsyncResult result)
    {
        Exception error = null;
        Socks5Socket.ConnectState context = (Socks5Socket.ConnectState)result.AsyncState;
        try
        {
            if (socket.EndReceive(result) >= 2)
            {
                // The proxy must answer with version 5 and accept method 0. A short read or any
                // other pair is an error.
                if (buffer[0] != 5 || buffer[1] != 0)
                {
                    error = new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895840)));
                }
            }
            else
            {
                error = new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895840)));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        // Always stores the outcome, null on success, before calling back, so EndConnect throws
        // only when something failed.
        context.SetError(error);
        context.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(result, context));
    }

    private void OnRequestSent(IAsyncResult result)
    {
        Socks5Socket.ConnectState context = (Socks5Socket.ConnectState)result.AsyncState;
        try
        {
            socket.EndSend(result);
            socket.BeginReceive(buffer, 0, 4, SocketFlags.None, new AsyncCallback((IAsyncResult replyResult) =>
            {
                Socks5Socket.ConnectState replyContext = (Socks5Socket.ConnectState)replyResult.AsyncState;
                try
                {
                    if (socket.EndReceive(replyResult) >= 4)
                    {
                        if (buffer[0] == 5 && buffer[1] == 0)
                        {
                            // Reply byte 3 is the address type. Type 1 leaves 6 bytes (4 address,
                            // 2 port) and type 4 leaves 18 (16 address, 2 port); any other type
                            // ends the bind with an error.
                            switch (buffer[3])
                            {
                                case 1:
                                    replyContext.expectedLength = 6;
                                    socket.BeginReceive(buffer, 0, 6, SocketFlags.None, new AsyncCallback(OnAddressReceived), replyContext);
                                    break;
                                case 4:
                                    replyContext.expectedLength = 18;
                                    socket.BeginReceive(buffer, 0, 18, SocketFlags.None, new AsyncCallback(OnAddressReceived), replyContext);
                                    break;
                                default:
                                    replyContext.SetError(new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835))));
                                    AsyncCallback callback = replyContext.GetCallback();
                                    if (callback == null)
                                    {
                                        break;
                                    }
                                    callback.Invoke(new Socks5Socket.ProxyAsyncResult(replyResult, replyContext));
                                    break;
                            }
                        }
                        else
                        {
                            replyContext.SetError(new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835))));
                            replyContext.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(replyResult, replyContext));
                        }
                    }
                    else
                    {
                        replyContext.SetError(new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835))));
                        replyContext.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(replyResult, replyContext));
                    }
                }
                catch (Exception ex)
                {
                    replyContext.SetError(ex);
                    replyContext.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(replyResult, replyContext));
                }
            }), context);
        }
        catch (Exception ex)
        {
            context.SetError(ex);
            context.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(result, context));
        }
    }

    private void OnAddressReceived(IAsyncResult result)
    {
        Exception error = null;
        Socks5Socket.ConnectState context = (Socks5Socket.ConnectState)result.AsyncState;
        try
        {
            int received = socket.EndReceive(result);
            int expected = context.expectedLength;
            // Fewer bytes than the address type requires fails the bind; the received address is
            // not kept.
            if (received < expected)
            {
                error = new Exception(TextResources2.GetText(StringDecoder2.ResolveString(1901895835)));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        context.SetError(error);
        context.GetCallback()?.Invoke(new Socks5Socket.ProxyAsyncResult(result, context));
    }

    /// <summary>
    /// Same wrapper as in HttpProxySocket: completion comes from the inner result, while AsyncState
    /// returns the caller's state.
    /// </summary>
    private sealed class ProxyAsyncResult : IAsyncResult
    {
        public readonly Socks5Socket.ConnectState context;
        private readonly IAsyncResult inner;

        public ProxyAsyncResult(IAsyncResult inner, Socks5Socket.ConnectState context)
        {
            this.inner = inner;
            this.context = context;
        }

        public bool IsCompleted
        {
            get { return inner.IsCompleted; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return inner.AsyncWaitHandle; }
        }

        public object AsyncState
        {
            get { return context.GetState(); }
        }

        public bool CompletedSynchronously
        {
            get { return inner.CompletedSynchronously; }
        }
    }

    private sealed class ConnectState
    {
        private AsyncCallback callback;
        private object state;
        /// <summary>
        /// Set from the reply's address type just before the final read, and checked against the
        /// byte count in OnAddressReceived.
        /// </summary>
        public int expectedLength;
        private Exception error;

        public ConnectState()
        {
        }

        public AsyncCallback GetCallback()
        {
            return callback;
        }

        public void SetCallback(AsyncCallback value)
        {
            callback = value;
        }

        public object GetState()
        {
            return state;
        }

        public void SetState(object value)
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
}

/// <summary>
/// Check box without text, drawn as a fixed 16 by 16 control.
/// </summary>
internal sealed class FixedCheckBox : CheckBox
{
    public FixedCheckBox()
    {
        Text = string.Empty;
        TextAlign = ContentAlignment.MiddleRight;
    }

    public override bool AutoSize
    {
        get { return base.AutoSize; }
        // Any value assigned is ignored and AutoSize is set to false, so the fixed size set in
        // OnPaint holds.
        set { base.AutoSize = false; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Height = 16;
        Width = 16;

        var size = 15;
        var rect = new Rectangle(new Point(0, 0), new Size(size, size));
        // Draws a 15 by 15 glyph at the top left over the base painting, checked or unchecked
        // according to Checked.
        ControlPaint.DrawCheckBox(e.Graphics, rect, Checked ? ButtonState.Checked : ButtonState.Normal);
    }
}

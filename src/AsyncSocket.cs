using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// A stream connection the local proxy reaches its destination through: directly, or by way of an
/// upstream proxy. BeginConnect reaches the first hop; BeginBind asks that hop for the destination.
/// </summary>
public interface IAsyncSocket
{
    EndPoint GetLocalEndPoint();

    EndPoint GetRemoteEndPoint();

    EndPoint GetBoundEndPoint();

    void BeginConnect(EndPoint remoteEndPoint, AsyncCallback callback, object state);

    void EndConnect(IAsyncResult asyncResult);

    void BeginBind(EndPoint destination, AsyncCallback callback, object state);

    void EndBind(IAsyncResult asyncResult);

    void BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

    int EndSend(IAsyncResult asyncResult);

    void BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

    int EndReceive(IAsyncResult asyncResult);

    void Shutdown(SocketShutdown how);

    void Close();
}

/// <summary>
/// A TCP socket that is made when it connects, so a host name or an address of either family can
/// be given. Calls before the connect, or after Close, throw ObjectDisposedException.
/// </summary>
public sealed class AsyncSocket
{
    private readonly object socketLock = new object();
    private Socket socket;
    private bool closed;

    public void BeginConnect(EndPoint remoteEndPoint, AsyncCallback callback, object state)
    {
        lock (socketLock)
        {
            if (closed) throw new ObjectDisposedException(nameof(AsyncSocket));
            DnsEndPoint named = remoteEndPoint as DnsEndPoint;
            if (named != null)
            {
                socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket.BeginConnect(named.Host, named.Port, callback, state);
            }
            else
            {
                socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.BeginConnect(remoteEndPoint, callback, state);
            }
        }
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
        GetSocket().EndConnect(asyncResult);
    }

    public EndPoint GetLocalEndPoint()
    {
        return GetSocket().LocalEndPoint;
    }

    public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, bool value)
    {
        GetSocket().SetSocketOption(level, name, value);
    }

    public void BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        GetSocket().BeginSend(buffer, offset, size, socketFlags, callback, state);
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        return GetSocket().EndSend(asyncResult);
    }

    public void BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        GetSocket().BeginReceive(buffer, offset, size, socketFlags, callback, state);
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        return GetSocket().EndReceive(asyncResult);
    }

    public void Shutdown(SocketShutdown how)
    {
        GetSocket().Shutdown(how);
    }

    public void Close()
    {
        lock (socketLock)
        {
            closed = true;
            socket?.Close();
        }
    }

    private Socket GetSocket()
    {
        lock (socketLock)
        {
            if (closed || socket == null) throw new ObjectDisposedException(nameof(AsyncSocket));
            return socket;
        }
    }
}

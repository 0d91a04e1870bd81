using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using JalraVia.Model;

/// <summary>
/// The local proxy's UDP listener on the configured port (loopback, or every interface when the
/// proxy is shared over the LAN). Each datagram is offered to the handlers in turn until one
/// takes it.
/// </summary>
internal sealed class LocalListener
{
	public abstract class HandlerBase
	{
		public abstract bool TryHandle(byte[] buffer, int length, Socket socket, object state);
	}

	/// <summary>One receive: its buffer and the endpoint the datagram came from.</summary>
	public sealed class ReceiveState
	{
		public byte[] Buffer = new byte[65536];

		public EndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
	}

	private readonly Configuration configuration;
	private readonly IList<HandlerBase> handlers;
	private Socket udpSocket;

	public LocalListener(Configuration configuration, IList<HandlerBase> handlers)
	{
		this.configuration = configuration;
		this.handlers = handlers;
	}

	public void Start()
	{
		udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		udpSocket.Bind(new IPEndPoint(configuration.shareOverLan ? IPAddress.Any : IPAddress.Loopback, configuration.localPort));
		ReceiveNext();
	}

	public void Stop()
	{
		udpSocket?.Close();
	}

	private void ReceiveNext()
	{
		ReceiveState state = new ReceiveState();
		udpSocket.BeginReceiveFrom(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ref state.RemoteEndPoint, OnReceived, state);
	}

	private void OnReceived(IAsyncResult result)
	{
		ReceiveState state = (ReceiveState)result.AsyncState;
		try
		{
			int length = udpSocket.EndReceiveFrom(result, ref state.RemoteEndPoint);
			foreach (HandlerBase handler in handlers)
			{
				if (handler.TryHandle(state.Buffer, length, udpSocket, state))
				{
					break;
				}
			}
		}
		catch (ObjectDisposedException)
		{
			return;
		}
		catch (Exception ex)
		{
			Logger.LogSocketException(ex);
		}
		try
		{
			ReceiveNext();
		}
		catch (ObjectDisposedException)
		{
		}
	}
}

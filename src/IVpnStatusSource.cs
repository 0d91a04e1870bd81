using System;
using System.Threading.Tasks;

/// <summary>A connection backend as VpnConnectionManager2 drives it: connect, disconnect, and its state, traffic and log.</summary>
public interface IVpnStatusSource
{
	void SubscribeState(Action<ConnectionState2> handler);

	void UnsubscribeState(Action<ConnectionState2> handler);

	void SubscribeBytesIn(Action<long, long> handler);

	void UnsubscribeBytesIn(Action<long, long> handler);

	void SubscribeBytesOut(Action<long, long> handler);

	void UnsubscribeBytesOut(Action<long, long> handler);

	void SubscribeLog(Action<string> handler);

	void UnsubscribeLog(Action<string> handler);

	Task ConnectAsync(ServerEntry2 server);

	Task DisconnectAsync();
}

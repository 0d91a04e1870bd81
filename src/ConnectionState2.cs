/// <summary>The states a connection backend reports to VpnConnectionManager2.</summary>
public enum ConnectionState2
{
	Disconnected,
	Connecting,
	Connected,
	Disconnecting,
	Error,
	Failed
}

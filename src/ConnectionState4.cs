/// <summary>The phase of a tunnel peer session.</summary>
public enum ConnectionState4
{
    Disconnected,
    Connecting,
    Connected
}

using System.Net;

internal sealed partial class UdpRelayHandler
{
    /// <summary>The relay session of each client endpoint, the least recently used dropped first.</summary>
    private LruCache<IPEndPoint, UdpRelaySession> sessions;
}

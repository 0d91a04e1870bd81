using System.Net.NetworkInformation;
using System.Threading.Tasks;

/// <summary>Measures a host's round trip with one ICMP echo.</summary>
internal static class LatencyProber
{
    /// <summary>The round trip in milliseconds, or -1 when the host does not answer in time.</summary>
    public static async Task<long> PingAsync(string host, int timeout)
    {
        try
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = await ping.SendPingAsync(host, timeout).ConfigureAwait(false);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1L;
            }
        }
        catch (PingException)
        {
            return -1L;
        }
    }
}

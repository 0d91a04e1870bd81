using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

/// <summary>
/// Watches the tunnel adapter's DNS servers: every few seconds it checks that the adapter of the
/// given index still uses the tunnel's DNS address, and logs when it does not.
/// </summary>
internal sealed class ProcessNetworkWatcher : IDisposable
{
    private readonly IPAddress dnsAddress;
    private readonly int interfaceIndex;
    private readonly Action<string> log;
    private readonly TimeSpan interval;
    private Timer timer;

    private ProcessNetworkWatcher(IPAddress dnsAddress, int interfaceIndex, Action<string> log, TimeSpan interval)
    {
        this.dnsAddress = dnsAddress;
        this.interfaceIndex = interfaceIndex;
        this.log = log;
        this.interval = interval;
    }

    /// <summary>A watcher that checks every five seconds.</summary>
    public static ProcessNetworkWatcher CreateWithDefaults(string dnsAddress, int interfaceIndex, Action<string> log)
    {
        return new ProcessNetworkWatcher(IPAddress.Parse(dnsAddress), interfaceIndex, log, TimeSpan.FromSeconds(5));
    }

    public void Start()
    {
        timer = new Timer(Check, null, TimeSpan.Zero, interval);
    }

    private void Check(object state)
    {
        NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a =>
        {
            IPv4InterfaceProperties properties = a.GetIPProperties().GetIPv4Properties();
            return properties != null && properties.Index == interfaceIndex;
        });
        if (adapter == null)
        {
            log("The tunnel adapter " + interfaceIndex + " is gone.");
        }
        else if (!adapter.GetIPProperties().DnsAddresses.Contains(dnsAddress))
        {
            log("The tunnel adapter no longer uses " + dnsAddress + " for DNS.");
        }
    }

    public void Dispose()
    {
        timer?.Dispose();
    }
}

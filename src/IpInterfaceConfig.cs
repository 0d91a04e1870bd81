using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

/// <summary>
/// Configures the tunnel's adapter with netsh: its address and the tunnel's far end, routes that
/// keep the server and relays on the old path, and optionally the default route and forwarding.
/// Revert undoes what Apply did.
/// </summary>
internal sealed class IpInterfaceConfig
{
    private readonly string name;
    private readonly IPAddress local;
    private readonly IPAddress remote;
    private readonly ushort flags;
    private readonly IPAddress relay;
    private readonly IPAddress server;
    private readonly List<IPAddress> bypass = new List<IPAddress>();
    private readonly List<string> undo = new List<string>();
    private bool forwarding;
    private bool autoIp;

    public IpInterfaceConfig(string name, IPAddress local, IPAddress remote, ushort flags, IPAddress relay, IPAddress server)
    {
        this.name = name;
        this.local = local;
        this.remote = remote;
        this.flags = flags;
        this.relay = relay;
        this.server = server;
        bypass.Add(server);
    }

    public void SetSecondaryAddress(IPAddress address) { bypass.Add(address); }

    public void SetTertiaryAddress(IPAddress address) { bypass.Add(address); }

    /// <summary>Sends all traffic through the tunnel (a default route over the far end).</summary>
    public void SetForwardingEnabled(bool enabled) { forwarding = enabled; }

    /// <summary>Uses the far end as the adapter's DNS server.</summary>
    public void SetAutoIpEnabled(bool enabled) { autoIp = enabled; }

    public void Apply()
    {
        Netsh("interface ipv4 set address name=\"" + name + "\" static " + local + " 255.255.255.255 " + remote, null);
        foreach (IPAddress address in bypass)
        {
            if (address != null) Netsh("interface ipv4 add route " + address + "/32 \"" + name + "\" " + remote + " store=active", "interface ipv4 delete route " + address + "/32 \"" + name + "\"");
        }
        if (relay != null && !IPAddress.Any.Equals(relay))
        {
            Netsh("interface ipv4 add route " + relay + "/32 \"" + name + "\" " + remote + " store=active", "interface ipv4 delete route " + relay + "/32 \"" + name + "\"");
        }
        if (forwarding)
        {
            Netsh("interface ipv4 add route 0.0.0.0/0 \"" + name + "\" " + remote + " metric=1 store=active", "interface ipv4 delete route 0.0.0.0/0 \"" + name + "\"");
        }
        if (autoIp)
        {
            Netsh("interface ipv4 set dnsservers name=\"" + name + "\" static " + remote + " primary", "interface ipv4 set dnsservers name=\"" + name + "\" dhcp");
        }
    }

    public void Revert()
    {
        for (int i = undo.Count - 1; i >= 0; i--)
        {
            Run(undo[i]);
        }
        undo.Clear();
    }

    private void Netsh(string arguments, string undoArguments)
    {
        Run(arguments);
        if (undoArguments != null) undo.Add(undoArguments);
    }

    private static void Run(string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true }))
        {
            process.WaitForExit(10000);
        }
    }
}

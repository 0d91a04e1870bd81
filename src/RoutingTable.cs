using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>Reads the routes the OS keeps for an adapter, as its IPv4 gateways and on-link subnets.</summary>
internal static class RoutingTable
{
    /// <summary>The IPv4 interface index of the adapter of that name, or -1 when there is none.</summary>
    public static int GetInterfaceIndex(string name)
    {
        NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        IPv4InterfaceProperties properties = adapter?.GetIPProperties().GetIPv4Properties();
        return properties != null ? properties.Index : -1;
    }

    /// <summary>True when the adapter has an IPv4 gateway, that is a 0.0.0.0/0 route through it.</summary>
    public static bool HasDefaultRoute(int interfaceIndex)
    {
        NetworkInterface adapter = FindByIndex(interfaceIndex);
        return adapter != null && adapter.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
    }

    public static void ListRoutesForInterface(int interfaceIndex, Action<string> onRoute)
    {
        NetworkInterface adapter = FindByIndex(interfaceIndex);
        if (adapter == null) return;
        IPInterfaceProperties properties = adapter.GetIPProperties();
        foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
        {
            if (gateway.Address.AddressFamily == AddressFamily.InterNetwork) onRoute("0.0.0.0/0 via " + gateway.Address);
        }
        foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
        {
            if (address.Address.AddressFamily == AddressFamily.InterNetwork) onRoute(address.Address + "/" + address.PrefixLength + " on-link");
        }
    }

    private static NetworkInterface FindByIndex(int interfaceIndex)
    {
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPv4InterfaceProperties properties = adapter.GetIPProperties().GetIPv4Properties();
            if (properties != null && properties.Index == interfaceIndex) return adapter;
        }
        return null;
    }
}

/// <summary>
/// Keeps the OpenVPN server's own address on the gateway that was the default before the tunnel
/// came up, so the tunnel's traffic does not loop into itself. StopRouting removes what StartRouting added.
/// </summary>
internal static class RouteController
{
    private static readonly object routeLock = new object();
    private static readonly List<string> addedRoutes = new List<string>();
    private static string gateway;

    /// <summary>Remembers the current IPv4 default gateway.</summary>
    public static void Initialize()
    {
        lock (routeLock)
        {
            gateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.OperationalStatus == OperationalStatus.Up)
                .SelectMany(a => a.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(a))?.ToString();
        }
    }

    public static void StartRouting(string serverAddress)
    {
        lock (routeLock)
        {
            IPAddress parsed;
            if (string.IsNullOrEmpty(gateway) || !IPAddress.TryParse(serverAddress, out parsed)) return;
            RunRoute(StringDecoder2.ResolveString(1901920367) + serverAddress + StringDecoder2.ResolveString(1901969626) + gateway);
            addedRoutes.Add(serverAddress);
        }
    }

    public static void StopRouting()
    {
        lock (routeLock)
        {
            foreach (string address in addedRoutes)
            {
                RunRoute("DELETE " + address);
            }
            addedRoutes.Clear();
        }
    }

    private static void RunRoute(string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo
        {
            FileName = StringDecoder2.ResolveString(1901920415),
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        }))
        {
            process.WaitForExit(5000);
        }
    }
}

/// <summary>A probe target: a host, its port, and the try number it counts as.</summary>
internal sealed class RetryEndpoint<THost, TPort, TTry>
{
    public RetryEndpoint(THost host, TPort port, TTry tryCount)
    {
        Host = host;
        Port = port;
        TryCount = tryCount;
    }

    public THost Host { get; }

    public TPort Port { get; }

    public TTry TryCount { get; }
}

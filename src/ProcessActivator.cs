using System;
using System.Linq;
using System.Net.NetworkInformation;

/// <summary>Checks that the virtual adapter a session runs on is present.</summary>
internal static class ProcessActivator
{
    /// <summary>True with the adapter's id when an adapter of that name exists; false with the reason otherwise.</summary>
    public static bool TryActivate(string adapterName, out string detail)
    {
        NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => string.Equals(a.Name, adapterName, StringComparison.OrdinalIgnoreCase));
        detail = adapter != null ? adapter.Id : "no network adapter of that name";
        return adapter != null;
    }
}

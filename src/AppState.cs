using System.Net.NetworkInformation;

/// <summary>Whether background uploads may go out now.</summary>
internal static class AppState
{
    /// <summary>True while some network interface is up.</summary>
    public static bool IsNetworkAvailable()
    {
        return NetworkInterface.GetIsNetworkAvailable();
    }
}

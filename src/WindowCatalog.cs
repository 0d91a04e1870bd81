using System.IO;

/// <summary>What must be in place before an OpenVPN connection is tried.</summary>
internal static class WindowCatalog
{
    public enum PrecheckResult
    {
        Ok,
        Error
    }

    /// <summary>Ok when the OpenVPN program that VpnConnectionManager starts is installed.</summary>
    public static PrecheckResult RunPrecheck()
    {
        return File.Exists(ProgramHelpers.GetOpenVpnInstallDir() + StringDecoder2.ResolveString(1901976179)) ? PrecheckResult.Ok : PrecheckResult.Error;
    }
}

/// <summary>The OpenVPN config line that fixes the port a connection attempt uses.</summary>
internal static class PortBlockBuilder
{
    public static string Build(string port)
    {
        return "port " + port;
    }
}

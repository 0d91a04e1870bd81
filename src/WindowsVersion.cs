/// <summary>The Windows releases that WindowsVersionInfo tells apart.</summary>
public enum WindowsVersion
{
    Unknown,
    WindowsXP,
    WindowsVista,
    Windows7,
    Windows8,
    Windows81,
    Windows10,
    Windows11,
    WindowsServer2003,
    WindowsServer2008,
    WindowsServer2008R2,
    WindowsServer2012,
    WindowsServer2012R2,
    WindowsServer2016,
    WindowsServer2019,
    WindowsServer2022,
    WindowsServer2025
}

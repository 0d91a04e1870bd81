// Stand-in for the licence component, whose licence server can't be had here. It always refuses:
// nothing activates, no key or secret is handed out and the status is unlicensed. See the README.
using System;

public static class LicenseValidator2
{
    public sealed class LicenseStatus
    {
        public bool IsExpired;

        public bool IsUnlicensed;

        public double RemainingMinutes;

        public double OverdueMinutes;
    }

    /// <summary>Asks for the licence; the stand-in is always refused.</summary>
    public static bool Activate()
    {
        return false;
    }

    /// <summary>Drops an activated licence; there is none to drop.</summary>
    public static void Invalidate()
    {
    }

    public static LicenseStatus GetStatus()
    {
        return new LicenseStatus { IsUnlicensed = true };
    }

    /// <summary>The licence's AES key; none without a licence.</summary>
    public static string GetLicenseKey()
    {
        return null;
    }

    /// <summary>The licence's AES secret; none without a licence.</summary>
    public static string GetLicenseSecret()
    {
        return null;
    }

    /// <summary>Runs use with the licence's key and IV; without a licence it runs nothing.</summary>
    public static bool TryUseLicense(Action<byte[], byte[]> use)
    {
        return false;
    }
}

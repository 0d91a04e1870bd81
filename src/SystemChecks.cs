using System;
using System.Net.NetworkInformation;
using OpenVPNUtils;

/// <summary>
/// The self-check the WPF check window runs: one result for each thing a connection needs. A
/// check that throws reports an error with the exception's message.
/// </summary>
internal static class SystemChecks
{
    public static void RunAllChecks(Action<LogEntry> report)
    {
        Run(report, "Network", () => NetworkInterface.GetIsNetworkAvailable()
            ? Result("Network", CheckLevel.Info, "A network interface is up.")
            : Result("Network", CheckLevel.Error, "No network interface is up."));
        Run(report, "OpenVPN", () => UtilsHelper.LocateOpenVPN() != null
            ? Result("OpenVPN", CheckLevel.Info, UtilsHelper.LocateOpenVPN())
            : Result("OpenVPN", CheckLevel.Error, "The openvpn program is not on the PATH."));
        Run(report, "Virtual adapter", () => TapAdapterRepair.ListAdapters().Count > 0
            ? Result("Virtual adapter", CheckLevel.Info, "A virtual adapter is listed.")
            : Result("Virtual adapter", CheckLevel.Warning, "No virtual adapter is listed."));
        Run(report, "Clock", () => NtpClock.IsSynced()
            ? Result("Clock", CheckLevel.Info, "Synchronised with the time server.")
            : Result("Clock", CheckLevel.Warning, "Not synchronised; the local clock is used."));
        Run(report, "Licence", () =>
        {
            LicenseValidator2.LicenseStatus licence = LicenseValidator2.GetStatus();
            return licence.IsUnlicensed || licence.IsExpired
                ? Result("Licence", CheckLevel.Warning, licence.IsExpired ? "The licence has expired." : "No licence is active.")
                : Result("Licence", CheckLevel.Info, licence.RemainingMinutes.ToString("0") + " minutes left.");
        });
        Run(report, "Program folder", () => Result("Program folder", CheckLevel.Info, ProgramHelpers.GetOpenVpnInstallDir()));
    }

    private static LogEntry Result(string name, CheckLevel level, string details)
    {
        return new LogEntry(name, level, details);
    }

    private static void Run(Action<LogEntry> report, string name, Func<LogEntry> check)
    {
        LogEntry result;
        try
        {
            result = check();
        }
        catch (Exception ex)
        {
            result = Result(name, CheckLevel.Error, (ex.InnerException ?? ex).Message);
        }
        report(result);
    }
}

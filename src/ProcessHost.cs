/*
 * Runs a local helper executable with a config file built from an embedded template. The static
 * constructor extracts the executable and one more resource once per process. Start stops stale
 * copies of that executable, fills the template with the configured port, a new loopback port and
 * a LAN-sharing switch, writes the config and launches the helper hidden. Stop shuts the helper
 * down, and GetLocalPort reports the port that was chosen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Chạy tiến trình trợ giúp cục bộ với file cấu hình sinh từ mẫu
/// </summary>
internal sealed class ProcessHost
{
    private static int appHashCode;
    private static string configFileName;
    private Process process;
    private int localPort;

    static ProcessHost()
    {
        // Only IO failures during extraction are logged and swallowed; any other exception escapes
        // the static constructor.
        try
        {
            // The hash of the startup folder is formatted into the config file name, which Start
            // also passes as the process argument.
            appHashCode = System.Windows.Forms.Application.StartupPath.GetHashCode();
            configFileName = string.Format(StringDecoder2.ResolveString(1901984058), appHashCode);
            FileHelper.DecompressTo(EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984066)), AppResources.GetByteArray8());
            FileHelper.DecompressTo(EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984084)), AppResources.GetByteArray4());
        }
        catch (System.IO.IOException ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    public ProcessHost()
    {
    }

    public int GetLocalPort()
    {
        return this.localPort;
    }

    public void Start(JalraVia.Model.Configuration configuration)
    {
        // A second Start while a process is held does nothing, so new settings need Stop first.
        if (this.process != null) return;

        // Processes with the helper's name are stopped only when their executable path matches the
        // extracted copy, so other programs with that name keep running.
        foreach (Process existing in Process.GetProcessesByName(StringDecoder2.ResolveString(1901984101)).Where(IsSameExecutable))
        {
            StopProcess(existing);
        }
        string content = AppResources.GetUnnamedString3();
        // The port is stored before substitution so that GetLocalPort returns the value written
        // into the config; before any Start it returns 0.
        this.localPort = FindFreePort();
        content = content.Replace(StringDecoder2.ResolveString(1901985419), configuration.localPort.ToString());
        content = content.Replace(StringDecoder2.ResolveString(1901985438), this.localPort.ToString());
        content = content.Replace(StringDecoder2.ResolveString(1901985466), configuration.shareOverLan ? StringDecoder2.ResolveString(1901985472) : StringDecoder2.ResolveString(1901984042));
        FileHelper.WriteFile(EndpointConfig.GetPath(configFileName), Encoding.UTF8.GetBytes(content), true);
        this.process = new Process
        {
            StartInfo =
            {
                FileName = StringDecoder2.ResolveString(1901984066),
                Arguments = configFileName,
                WorkingDirectory = EndpointConfig.GetPath(),
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true,
                CreateNoWindow = true
            }
        };
        this.process.Start();
        ChildProcessJob.AddProcess(this.process);
    }

    public void Stop()
    {
        if (this.process == null) return;
        StopProcess(this.process);
        this.process.Dispose();
        this.process = null;
    }

    private static void StopProcess(Process target)
    {
        try
        {
            // The helper gets 100 ms to close after a window message, then it is killed and
            // awaited with no timeout.
            target.CloseMainWindow();
            target.WaitForExit(100);
            if (!target.HasExited)
            {
                target.Kill();
                target.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
        }
    }

    private static bool IsSameExecutable(Process candidate)
    {
        try
        {
            // Reading MainModule can throw for processes this one cannot inspect; those are logged
            // and counted as no match.
            string fileName = candidate.MainModule.FileName;
            return EndpointConfig.GetPath(StringDecoder2.ResolveString(1901984066)).Equals(fileName);
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
            return false;
        }
    }

    private int FindFreePort()
    {
        int defaultPort = 8123;
        try
        {
            // Binding port 0 lets the OS pick a free loopback port. Only the number is kept, and
            // the fixed 8123 is returned if binding fails.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        catch (Exception ex)
        {
            Logger.LogSocketException(ex);
            return defaultPort;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using OpenVPNUtils;
using OpenVPNUtils.States;
using Xunit;

[Collection("UI")]
public class OpenVpnProfileTests
{
    /// <summary>
    /// A profile card's connection run by Debian's openvpn against a second openvpn on loopback:
    /// it connects, counts bytes, disconnects, and disposing it leaves the main window alone.
    /// </summary>
    [Fact]
    public void ProfileConnectsCountsBytesAndDisconnects()
    {
        string openvpn = UtilsHelper.LocateOpenVPN() ?? "/usr/sbin/openvpn";
        Assert.True(File.Exists(openvpn), "openvpn is not installed");
        string dir = Path.Combine(Path.GetTempPath(), "ovpn-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Process peer = null;
        try
        {
            Run(openvpn, "--genkey secret static.key", dir);
            int peerPort = FreeUdpPort();
            int clientPort = FreeUdpPort();
            const string common = "dev null\nproto udp\nsecret static.key\ncipher AES-256-CBC\nping 1\nverb 3\n";
            File.WriteAllText(Path.Combine(dir, "peer.conf"), common + "lport " + peerPort + "\nremote 127.0.0.1 " + clientPort + "\n");
            string client = Path.Combine(dir, "client.ovpn");
            File.WriteAllText(client, common + "lport " + clientPort + "\nremote 127.0.0.1 " + peerPort + "\n");
            peer = Process.Start(new ProcessStartInfo(openvpn, "--config peer.conf") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            peer.BeginOutputReadLine();

            UiThread.Run(() =>
            {
                MainForm form = new MainForm();
                VpnConnection profile = VpnConnection.CreateInFolder(openvpn, client, 3, false, form);
                BlockingCollection<VPNConnectionState> states = new BlockingCollection<VPNConnectionState>();
                profile.GetConnection().State.StateChanged += (sender, e) => states.Add(e.NewState.ConnectionState);
                profile.Connect();
                WaitFor(states, VPNConnectionState.Running);
                Assert.True(profile.IsActive());
                for (int i = 0; i < 100 && profile.GetBytesReceived() == 0; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(profile.GetBytesReceived() > 0);
                Assert.True(profile.GetBytesSent() > 0);
                // The card's log button opens the viewer.
                profile.ShowLog();
                LogViewerForm log = Application.OpenForms.OfType<LogViewerForm>().Single();
                log.Close();
                profile.Disconnect();
                WaitFor(states, VPNConnectionState.Stopped);
                Assert.False(profile.IsActive());
                profile.Dispose();
                Assert.False(form.IsDisposed);
                form.Dispose();
            });
        }
        finally
        {
            if (peer != null && !peer.HasExited)
            {
                peer.Kill();
            }
            Directory.Delete(dir, true);
        }
    }

    private static void WaitFor(BlockingCollection<VPNConnectionState> states, VPNConnectionState wanted)
    {
        VPNConnectionState state;
        while (states.TryTake(out state, TimeSpan.FromSeconds(30)))
        {
            if (state == wanted)
            {
                return;
            }
        }
        throw new TimeoutException("no " + wanted + " state");
    }

    private static void Run(string program, string arguments, string dir)
    {
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false }))
        {
            process.WaitForExit();
        }
    }

    private static int FreeUdpPort()
    {
        using (UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }
    }
}

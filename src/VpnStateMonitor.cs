/*
 * Drives a VPN connection for the main window. Create builds the monitor, registers a hidden
 * status reporter with VpnConnector and sets the shared connection state to Disabled. Connect
 * turns the backup server settings into an AppSettings2 and starts VpnConnector; on failure, it
 * resets the state and shows a throttled error dialog. Every state change passes through
 * updateUIContent, which records it in ProgramHelpers and then hands it to the main form on the
 * form's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

internal sealed class VpnStateMonitor : IDisposable
{
    private IStatusReporter statusReporter;
    private MainForm mainForm;
    private System.Timers.Timer uptimeTimer;

    private VpnStateMonitor()
    {
        statusReporter = new HiddenMessageForm();
        VpnConnector.SetStatusReporter(statusReporter);

        // The timer is created stopped and runs only after StartMonitoring. Its ticks arrive on
        // thread-pool threads, because no SynchronizingObject is set.
        uptimeTimer = new System.Timers.Timer(1000.0d);
        uptimeTimer.Elapsed += new System.Timers.ElapsedEventHandler(UptimeReporter.OnUptimeTick);
    }

    /// <summary>
    /// Set while the error dialog's Show call is in progress, so that a second queued failure
    /// callback skips showing another dialog.
    /// </summary>
    static bool alreadyPNFailed = false;
    /// <summary>
    /// Last shown time per key, in uptime milliseconds, shared by all instances.
    /// </summary>
    static Dictionary<string, long> throttle = new Dictionary<string, long>();

    public static VpnStateMonitor Create(MainForm mainForm)
    {
        VpnStateMonitor returnMonitor = new VpnStateMonitor();
        returnMonitor.mainForm = mainForm;
        returnMonitor.StartConfiguration();
        return returnMonitor;
    }

    void StartConfiguration()
    {
        ProgramHelpers.SetConnectionState(OpenVPNUtils.States.VPNConnectionState.Disabled);
    }

    public void PublishState(OpenVPNUtils.States.VPNConnectionState e)
    {
        mainForm.SetVpnStateConnection(e);
    }

    void updateUIContent(OpenVPNUtils.States.VPNConnectionState e)
    {
        try
        {
            ProgramHelpers.SetConnectionState(e);
            // BeginInvoke queues PublishState on the form's thread without waiting. Exceptions,
            // for example from a disposed form, are swallowed, so updateUIContent does not throw
            // to its caller.
            if (mainForm.InvokeRequired == true)
            {
                try
                {
                    mainForm.BeginInvoke(new OpenVPNUtils.UtilsHelper.Action<OpenVPNUtils.States.VPNConnectionState>(PublishState), e);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception)
                {
                }
            }
            else
            {
                PublishState(e);
            }
        }
        catch (Exception)
        {
        }
    }


    public void EnsureClientReady()
    {
        if (statusReporter.IsDisposed == true)
        {
            statusReporter = new HiddenMessageForm();
        }
    }

    public void SetClient(IStatusReporter updated)
    {
        statusReporter = updated;
    }

    static bool ThrottleCheck(string key, int seconds)
    {
        var now = NtpClock.GetUptimeMilliseconds();
        // Inside the window, the method returns false without touching the stored time. Example:
        // seconds 5 and last 10000, with now at 13000, give 3000 < 5000 and return false; at 15000
        // it returns true and stores 15000.
        if (throttle.TryGetValue(key, out var last) && (now - last) < (seconds * 1000L))
            return false;
        throttle[key] = now;
        return true;
    }

    public void Connect()
    {
        try
        {
            AppSettings.GetInstance().ClearRecentEvents();
            if (statusReporter.IsDisposed == true)
            {
                statusReporter = new HiddenMessageForm();
            }
            var settings = AppSettings.GetInstance().GetBackupServer();
            if (settings == null)
            {
                // With no backup server there is nothing to connect, and the UI state is left as
                // it was.
                return;
            }
            try
            {
                updateUIContent(OpenVPNUtils.States.VPNConnectionState.Connecting);
                AppSettings2 connectionInfo = new AppSettings2();
                connectionInfo.SetEndpoint(settings.mAddress);
                connectionInfo.SetPort(settings.port);
                connectionInfo.SetApiKey(settings.password);
                connectionInfo.SetToken(settings.method);
                connectionInfo.SetAutoConnect(string.Equals(settings.svNotEncryptSS, StringDecoder2.ResolveString(1901982674), StringComparison.OrdinalIgnoreCase));
                connectionInfo.SetLanguage(settings.mCountry);
                VpnConnector.Start(connectionInfo);
                // The shared state is read right after Start returns, and an Error there is
                // handled like a thrown failure.
                if (ProgramHelpers.GetConnectionState() == OpenVPNUtils.States.VPNConnectionState.Error)
                {
                    updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disabled);
                    // The dialog is queued on the first open form. If no form is open, the index
                    // throws, and the outer catch still sets Disabled.
                    Application.OpenForms[0].BeginInvoke((Action)(() =>
                    {
                        if (ThrottleCheck(StringDecoder2.ResolveString(1901973705), 5) && alreadyPNFailed == false)
                        {
                            alreadyPNFailed = true;
                            MessageDialog2.Show(Form.ActiveForm, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901898965)), MessageBoxIcon.Hand);
                            alreadyPNFailed = false;
                        }
                    }));
                }
            }
            catch (Exception)
            {
                updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disabled);
                Application.OpenForms[0].BeginInvoke((Action)(() =>
                {
                    if (ThrottleCheck(StringDecoder2.ResolveString(1901973705), 5) && alreadyPNFailed == false)
                    {
                        alreadyPNFailed = true;
                        MessageDialog2.Show(Form.ActiveForm, TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901898965)), MessageBoxIcon.Hand);
                        alreadyPNFailed = false;
                    }
                }));
            }
        }
        catch (Exception)
        {
            updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disabled);
        }
    }

    public void Disconnect()
    {
        try
        {
            VpnConnector.Stop();
            // Disconnecting and Disabled are published one after the other, so Disabled is the
            // final state, and the catch also sets Disabled when Stop throws.
            updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disconnecting);
            updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disabled);
        }
        catch (Exception)
        {
            updateUIContent(OpenVPNUtils.States.VPNConnectionState.Disabled);
        }
    }

    public void StartMonitoring()
    {
        if (uptimeTimer != null)
        {
            uptimeTimer.Start();
        }
    }

    ~VpnStateMonitor()
    {
        this.Dispose();
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

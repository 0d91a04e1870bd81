/*
 * Formats and shows connection uptime on timer ticks, and also provides a top-most message box
 * helper and a monotonic clock. OnUptimeTick runs on a System.Timers.Timer thread. It stops the
 * timer when the state is not Connected; otherwise it computes the elapsed time and marshals the
 * text through BeginInvoke to the form set by SetStatusControl. connectionStopwatch and mainForm
 * are static, and no text is shown until SetStatusControl has been called.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using OpenVPNUtils;

public static class UptimeReporter
{
    public sealed class MessageBoxHelper
    {
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Shows and activates a 1x1 top-most owner form off-screen at (-2000, -2000) so the box
        /// opens in front of other windows. The using declaration disposes the form after the modal
        /// box closes.
        /// </summary>
        public static void ShowTopMostMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using Form form = new Form();
            form.TopMost = true;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(-2000, -2000);
            form.Size = new System.Drawing.Size(1, 1);
            form.Show();
            ShowWindow(form.Handle, 1);
            SetForegroundWindow(form.Handle);
            MessageBox.Show(form, text, caption, buttons, icon);
        }
    }

    /// <summary>
    /// Returns DateTime.MinValue plus the time since first use. Values move forward only with the
    /// stopwatch and ignore wall-clock changes, so they are not calendar times.
    /// </summary>
    public static class Clock
    {
        private static readonly Stopwatch stopwatch;

        private static readonly DateTime startTime;

        static Clock()
        {
            startTime = DateTime.MinValue;
            stopwatch = Stopwatch.StartNew();
        }

        public static DateTime GetCurrentTime()
        {
            return startTime.Add(stopwatch.Elapsed);
        }
    }

    private sealed class UptimeUpdate
    {
        public string uptimeText;

        internal void UpdateUptimeText()
        {
            UptimeReporter.mainForm.ShowUptime(uptimeText);
        }
    }

    private static Stopwatch connectionStopwatch;

    private static MainForm mainForm;

    private static long lastTicks;

    public static void SetStatusControl(MainForm form)
    {
        mainForm = form;
    }

    public static void OnUptimeTick(object sender, ElapsedEventArgs args)
    {
        System.Timers.Timer timer = (System.Timers.Timer)sender;
        ResourceManager resources = TextResources.Encoding2;
        if (ProgramHelpers.GetConnectionState() != OpenVPNUtils.States.VPNConnectionState.Connected)
        {
            // Not connected: stops the timer and drops the stopwatch, so the next connection
            // counts from zero.
            timer.Stop();
            if (connectionStopwatch != null)
            {
                connectionStopwatch.Stop();
                connectionStopwatch = null;
            }
            return;
        }
        try
        {
            UptimeUpdate update = new UptimeUpdate();
            if (connectionStopwatch == null)
            {
                connectionStopwatch = Stopwatch.StartNew();
            }
            long pingTicks = AppSettings.GetInstance().GetLastPingTicks();
            // A stored ping tick value above 0 and below 10^12 is taken as milliseconds in place
            // of the stopwatch. For example, 93,784,000 gives 93,784 s, which is 26 hours, so 1
            // day, 2 h, 3 min, 4 s.
            long totalSeconds = ((pingTicks > 0 && pingTicks < 1000000000000L) ? pingTicks : connectionStopwatch.ElapsedMilliseconds) / 1000;
            long totalHours = totalSeconds / 3600;
            int minutes = (int)(totalSeconds % 3600 / 60);
            int seconds = (int)(totalSeconds % 60);
            long days = totalHours / 24;
            int hours = (int)(totalHours % 24);
            if (days >= 1)
            {
                // Only the format that includes days comes partly from the resource manager.
                string format = resources.GetString(StringDecoder2.ResolveString(1901955338));
                update.uptimeText = string.Format(StringDecoder2.ResolveString(1901955581) + format + StringDecoder2.ResolveString(1901955356), days, hours, minutes, seconds);
            }
            else
            {
                update.uptimeText = string.Format(StringDecoder2.ResolveString(1901957435), hours, minutes, seconds);
            }
            // Skips the update if the form is unset, has no handle yet or is disposed, because
            // BeginInvoke needs a live window handle.
            if (mainForm != null && mainForm.IsHandleCreated && !mainForm.IsDisposed)
            {
                mainForm.BeginInvoke(new Action(update.UpdateUptimeText));
            }
        }
        catch
        {
        }
    }
}

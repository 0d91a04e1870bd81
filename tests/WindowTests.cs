using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("UI")]
public class WindowTests
{
    /// <summary>Answers the next modal message box with Yes, from a timer on the UI thread.</summary>
    private static void AnswerNextMessageBoxYes()
    {
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
            if (box != null)
            {
                timer.Stop();
                box.DialogResult = DialogResult.Yes;
            }
        };
        timer.Start();
    }

    [Fact]
    public void SplitTunnelModeAndRemovedAppAreSavedAndReadBack()
    {
        // Adding through the form stops here at its hidden id format, so the own app is stored
        // the way the form stores one.
        string exe = "/tmp/own-app.exe";
        AppSettings.GetInstance().SetRoutingApps(new List<ServerProfile> { new ServerProfile { id = "own-1", name = "own-app", exe_path = exe, useradd = true } });
        UiThread.Run(() =>
        {
            using (MainForm main = new MainForm())
            using (SplitTunnelForm form = new SplitTunnelForm(main))
            {
                form.Show();
                Application.DoEvents();
                UiThread.Field<RadioButton>(form, "_rdoModeBlack").Checked = true;
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringDecoder2.ResolveString(1901978928));
                Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(file))["mode"]);
                ListBox custom = UiThread.Field<ListBox>(form, "_lstCustomEntries");
                custom.SelectedItem = custom.Items.OfType<ServerProfile>().Single(p => p.exe_path == exe);
                AnswerNextMessageBoxYes();
                UiThread.Field<Button>(form, "_btnRemove").PerformClick();
                Assert.DoesNotContain(custom.Items.OfType<ServerProfile>(), p => p.exe_path == exe);
                Assert.DoesNotContain(JObject.Parse(File.ReadAllText(file))["apps"], a => (string)a["exe_path"] == exe);
                Assert.Equal(1, AppSettings.GetInstance().GetRoutingMode());
            }
        });
    }

    [Fact]
    public void SettingsSaveAndResetKeepTheirRanges()
    {
        UiThread.Run(() =>
        {
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                UiThread.Field<TextBox>(form, "txtLoginName").Text = " alice ";
                UiThread.Field<TextBox>(form, "txtDeviceName").Text = "tun-test";
                NumericUpDown port = UiThread.Field<NumericUpDown>(form, "numLocalPort");
                NumericUpDown delay = UiThread.Field<NumericUpDown>(form, "numDelaySeconds");
                Assert.Throws<ArgumentOutOfRangeException>(() => port.Value = 9001);
                port.Value = 1500;
                delay.Value = 600;
                UiThread.Field<Button>(form, "btnSave").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            Assert.Equal("alice", AppSettings.GetInstance().GetLoginName());
            Assert.Equal(1500, AppSettings.GetInstance().GetLocalPort());
            AppSettings.GetInstance().SetDelaySeconds(601);
            Assert.Equal(25, AppSettings.GetInstance().GetDelaySeconds());
            using (SettingsForm form = new SettingsForm())
            {
                form.Show();
                Assert.Equal("tun-test", UiThread.Field<TextBox>(form, "txtDeviceName").Text);
                Assert.Equal(1500, UiThread.Field<NumericUpDown>(form, "numLocalPort").Value);
                UiThread.Field<Button>(form, "btnReset").PerformClick();
                Assert.Equal(1420, UiThread.Field<NumericUpDown>(form, "numLocalPort").Value);
                Assert.Equal(25, UiThread.Field<NumericUpDown>(form, "numDelaySeconds").Value);
            }
        });
    }

    [Fact]
    public void LogViewerFiltersByLevelAndText()
    {
        LogBuffer.Clear();
        LogBuffer.Write(OpenVPNUtils.LogType.Info, "tunnel up");
        LogBuffer.Write(OpenVPNUtils.LogType.Warning, "slow handshake");
        LogBuffer.Write(OpenVPNUtils.LogType.Error, "tunnel down");
        UiThread.Run(() =>
        {
            using (LogViewerForm form = new LogViewerForm(null))
            {
                form.Show();
                Application.DoEvents();
                ListBox list = UiThread.Field<ListBox>(form, "logListBox");
                Func<string[]> shown = () => list.Items.OfType<LogBuffer.LogEntry>().Select(entry => entry.Message).ToArray();
                Assert.Equal(3, shown().Length);
                UiThread.Field<Button>(form, "warningFilterButton").PerformClick();
                Assert.Equal(new[] { "slow handshake" }, shown());
                UiThread.Field<Button>(form, "allFilterButton").PerformClick();
                TextBox search = UiThread.Field<TextBox>(form, "searchTextBox");
                search.Focus();
                Application.DoEvents();
                search.Text = "TUNNEL";
                Assert.Equal(new[] { "tunnel up", "tunnel down" }, shown());
                LogBuffer.Write(OpenVPNUtils.LogType.Info, "tunnel again");
                Application.DoEvents();
                Assert.Equal(3, shown().Length);
            }
        });
        LogBuffer.Clear();
    }

    [Fact]
    public void RepeatedMessageWithinItsCooldownIsDropped()
    {
        MessageDialog.ClearThrottle("test-code");
        Assert.True(MessageDialog.ShowMessage("first", MessageBoxIcon.Information, "test-code", 30, "title"));
        Assert.False(MessageDialog.ShowMessage("again", MessageBoxIcon.Information, "test-code", 30, "title"));
        MessageDialog.ClearThrottle("test-code");
        Assert.True(MessageDialog.ShowMessage("after clearing", MessageBoxIcon.Information, "test-code", 30, "title"));
    }
}

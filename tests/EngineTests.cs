using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[Collection("Settings")]
public class EngineTests
{
    private static string Write(string method, params object[] args)
    {
        MemoryStream buffer = new MemoryStream();
        using (StreamWriter writer = new StreamWriter(buffer))
        {
            object[] all = new object[args.Length + 1];
            all[0] = writer;
            args.CopyTo(all, 1);
            typeof(VpnConnector).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, all);
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    [Fact]
    public void EngineSettingsCarryTheSplitTunnelAppsOfTheTemplateAndOfEachSlot()
    {
        AppSettings settings = AppSettings.GetInstance();
        int mode = settings.GetRoutingMode();
        List<ServerProfile> apps = settings.GetRoutingApps();
        List<ServerProfile> slot1 = settings.GetSlotAppItems(1);
        List<ServerProfile> slot2 = settings.GetSlotAppItems(2);
        try
        {
            settings.SetRoutingMode(1);
            settings.SetRoutingApps(new List<ServerProfile> { new ServerProfile("Game", "game.exe"), new ServerProfile("Tool", "tool.exe") });
            ConfigTemplate template = ConfigTemplate.GetCurrent();
            Assert.True(template.IsActive());
            Assert.True(template.HasOverrides());
            string single = Write("WriteSettings", "vpn.example", "user", "secret", template);
            Assert.Contains("\"vpn.example\"", single);
            Assert.Contains("\"secret\"", single);
            Assert.Contains("\"game.exe\",\"tool.exe\"", single);

            settings.SetSlotAppItems(1, new List<ServerProfile> { new ServerProfile("First", "first.exe") });
            settings.SetSlotAppItems(2, new List<ServerProfile> { new ServerProfile("Second", "second.exe") });
            List<VpnConnector.ServerEntry> profiles = new List<VpnConnector.ServerEntry>();
            foreach (int slot in new[] { 1, 2 })
            {
                AppSettings2 profile = new AppSettings2();
                profile.SetEndpoint("10.0.0." + slot);
                profile.SetPort(500 + slot);
                VpnConnector.ServerEntry entry = new VpnConnector.ServerEntry { Slot = slot };
                entry.SetProfile(profile);
                profiles.Add(entry);
            }
            string multi = Write("WriteMultiProfileSettings", profiles, new List<string> { "one", "two" }, new[] { "p1".ToCharArray(), "p2".ToCharArray() });
            Assert.Contains("\"10.0.0.1\"", multi);
            Assert.Contains("502", multi);
            Assert.Contains("\"first.exe\",\"second.exe\"", multi);
        }
        finally
        {
            settings.SetRoutingMode(mode);
            settings.SetRoutingApps(apps);
            settings.SetSlotAppItems(1, slot1);
            settings.SetSlotAppItems(2, slot2);
        }
    }

    [Fact]
    public void SecureCipherWipesPlainPayloadsAndRefusesEncryptedOnesWithoutALicence()
    {
        byte[] delivered = null;
        SecureCipher.DecryptAndDeliver("plain settings", bytes => delivered = (byte[])bytes.Clone());
        Assert.Equal("plain settings", Encoding.UTF8.GetString(delivered));
        byte[] seen = null;
        SecureCipher.DecryptAndDeliver("plain settings", bytes => seen = bytes);
        Assert.All(seen, b => Assert.Equal(0, b));

        string hex;
        using (Aes aes = Aes.Create())
        using (ICryptoTransform encryptor = aes.CreateEncryptor())
        {
            byte[] data = Encoding.UTF8.GetBytes("{\"engine\":\"settings\"}");
            hex = BitConverter.ToString(encryptor.TransformFinalBlock(data, 0, data.Length)).Replace("-", string.Empty);
        }
        bool called = false;
        Assert.Throws<InvalidOperationException>(() => SecureCipher.DecryptAndDeliver(hex, bytes => called = true));
        Assert.False(called);
    }

    [Fact]
    public void ConnectionMonitorDefersActionsWhileUnlicensedUntilReset()
    {
        List<MonitorEvent> events = new List<MonitorEvent>();
        Action<MonitorEvent> handler = e => { lock (events) events.Add(e); };
        ConnectionMonitor.AddStateHandler(handler);
        try
        {
            bool ran = false;
            ConnectionMonitor.Enqueue(null, "nothing");
            ConnectionMonitor.Enqueue(() => ran = true, "update");
            Assert.True(ConnectionMonitor.IsActive());
            Assert.Equal(1, ConnectionMonitor.GetPendingCount());
            Assert.False(ran);
            ConnectionMonitor.Reset();
            Assert.False(ConnectionMonitor.IsActive());
            Assert.Equal(0, ConnectionMonitor.GetPendingCount());
            Assert.False(ran);
            lock (events) Assert.Contains(MonitorEvent.Ended, events);
        }
        finally
        {
            ConnectionMonitor.RemoveStateHandler(handler);
        }
    }

    [Fact]
    public void WatchdogRetriesAfterTheDelayInSecondsUntilTheRetryCountThenGivesUp()
    {
        int retries = NetworkHelper.GetRetryCount();
        int delay = NetworkHelper.GetTimeoutSeconds();
        try
        {
            NetworkHelper.SetRetryCount(2);
            NetworkHelper.SetTimeoutSeconds(3);
            // The manager's backends need ProgramHelpers, which can't start here; the watchdog only
            // subscribes to the manager.
            VpnConnectionManager2 manager = (VpnConnectionManager2)FormatterServices.GetUninitializedObject(typeof(VpnConnectionManager2));
            ConnectionWatchdog watchdog = new ConnectionWatchdog(manager);
            string failure = null;
            watchdog.AddFailureReported(text => failure = text);
            Type type = typeof(ConnectionWatchdog);
            FieldInfo armed = type.GetField("isArmed", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo attempts = type.GetField("attemptCount", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo endAttempt = type.GetMethod("EndAttempt", BindingFlags.Instance | BindingFlags.NonPublic);
            armed.SetValue(watchdog, true);
            attempts.SetValue(watchdog, 1);
            long before = NtpClock.GetUptimeMilliseconds();
            endAttempt.Invoke(watchdog, null);
            long next = (long)type.GetField("nextAttemptTime", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(watchdog);
            Assert.True((bool)armed.GetValue(watchdog));
            Assert.InRange(next - before, 3000, 4000);
            Assert.Null(failure);
            attempts.SetValue(watchdog, 2);
            endAttempt.Invoke(watchdog, null);
            Assert.False((bool)armed.GetValue(watchdog));
            Assert.NotNull(failure);
        }
        finally
        {
            NetworkHelper.SetRetryCount(retries);
            NetworkHelper.SetTimeoutSeconds(delay);
        }
    }
}

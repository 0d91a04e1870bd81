using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("Settings")]
public class SettingsTests
{
    /// <summary>A server-list reply in the shape ServerConfigLoader reads, under the keys it resolves.</summary>
    private static string MakeReply()
    {
        JObject reply = new JObject
        {
            [StringDecoder2.ResolveString(1901955638)] = "all",
            [StringDecoder2.ResolveString(1901955675)] = new JArray
            {
                new JObject { ["i_code"] = 7, ["r_ip"] = " 127.0.0.7 ", ["r_port"] = 443, ["s_name"] = "jp-Tokyo 1", ["country_code"] = "jp" },
                new JObject { ["i_code"] = 9, ["r_ip"] = "127.0.0.9", ["r_port"] = 443, ["s_name"] = "us-Dallas", ["country_code"] = "us", ["is_block"] = true },
                new JObject { ["i_code"] = 0, ["r_ip"] = "127.0.0.10", ["r_port"] = 443, ["s_name"] = "skipped" }
            },
            [StringDecoder2.ResolveString(1901955670)] = new JArray
            {
                new JObject { ["src_relay"] = 7, ["dst_relay"] = 9, ["rtt_ewma_ms"] = 30.5, ["loss_pct"] = 1.0 },
                new JObject { ["src_relay"] = 0, ["dst_relay"] = 9 }
            }
        };
        return reply.ToString();
    }

    [Fact]
    public void ServerListReplyParsesIntoServers()
    {
        PackSnapshot snapshot = ServerConfigLoader.ParseServerList(MakeReply());
        Assert.Equal("all", snapshot.AllowAll);
        Assert.Equal(2, snapshot.GameServers.Count);
        Assert.Single(snapshot.DontPingServers);
        Assert.Equal(30.5, snapshot.DontPingServers[0].RttEwmaMs);
        List<ServerEntry2> servers = ServerConfigLoader.ToServerProfiles(snapshot, new List<string> { "us-Dallas" });
        Assert.Equal("127.0.0.7", servers[0].mAddress);
        Assert.Equal(7, servers[0].mPack);
        Assert.Equal(0, servers[0].favor);
        Assert.Equal(1, servers[1].favor);
        Assert.True(servers[1].blocked);
        Assert.Null(ServerConfigLoader.ParseServerList("not json"));
    }

    [Fact]
    public void FavouriteOnlyRefreshIsSaved()
    {
        PackSnapshot snapshot = ServerConfigLoader.ParseServerList(MakeReply());
        AppSettings settings = AppSettings.GetInstance();
        Assert.True(settings.SetVpnServers(ServerConfigLoader.ToServerProfiles(snapshot, new List<string>())));
        List<AppSettings.SettingChangedEventArgs> changes = new List<AppSettings.SettingChangedEventArgs>();
        EventHandler<AppSettings.SettingChangedEventArgs> handler = (sender, e) => changes.Add(e);
        settings.AddSettingChanged(handler);
        try
        {
            Assert.True(settings.SetVpnServers(ServerConfigLoader.ToServerProfiles(snapshot, new List<string>())));
            Assert.Empty(changes);
            Assert.True(settings.SetVpnServers(ServerConfigLoader.ToServerProfiles(snapshot, new List<string> { "jp-Tokyo 1" })));
            Assert.Single(changes);
            Assert.Single(changes[0].SettingResult.Changed);
            Assert.Contains(settings.GetVpnServers(), s => s.GetName() == "jp-Tokyo 1" && s.favor == 1);
        }
        finally
        {
            settings.RemoveSettingChanged(handler);
        }
    }

    [Fact]
    public void SortOrderSurvivesSaveAndLoad()
    {
        SettingsStore.GetSettings().LastSortMode = 1;
        SettingsStore.SaveSettings();
        SettingsStore.GetSettings().LastSortMode = 2;
        SettingsStore.LoadSettings();
        Assert.Equal(1, SettingsStore.GetSettings().LastSortMode);
    }

    [Fact]
    public void RepeatedFailuresStartACooldown()
    {
        QuotaWindow.ResetCooldown();
        try
        {
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(TimeSpan.Zero, QuotaWindow.ConsumeQuota());
            }
            Assert.False(QuotaWindow.TryGetRemainingTime(out _));
            Assert.Equal(TimeSpan.FromMinutes(5), QuotaWindow.ConsumeQuota());
            Assert.True(QuotaWindow.TryGetRemainingTime(out TimeSpan remaining));
            Assert.InRange(remaining, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        }
        finally
        {
            QuotaWindow.ResetCooldown();
        }
    }
}

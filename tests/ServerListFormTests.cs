using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("UI")]
public class ServerListFormTests
{
    private static ServerEntry2 Server(string name, string country, string note)
    {
        return new ServerEntry2 { mName = name, mCountry = country, mNote = note, mAddress = "127.0.0.1", gateway_ip = string.Empty, svNotEncryptSS = string.Empty, password = string.Empty, method = string.Empty };
    }

    /// <summary>The names each group box of the open list shows, by the box's tag.</summary>
    private static Dictionary<string, string[]> Groups(ServerListForm form)
    {
        FlowLayoutPanel panel = UiThread.Field<FlowLayoutPanel>(form, "serverPanel");
        return panel.Controls.OfType<Panel>().Select(p => p.Controls.OfType<ListBox>().First())
            .ToDictionary(box => box.Tag.ToString().ToLower(), box => box.Items.OfType<ServerEntry2>().Select(s => s.mName).ToArray());
    }

    private static void WithList(Action<ServerListForm> body)
    {
        WithList((form, main) => body(form));
    }

    private static void WithList(Action<ServerListForm, MainForm> body)
    {
        UiThread.Run(() =>
        {
            string member = StringDecoder2.ResolveString(1901958359);
            AppSettings.GetInstance().SetRegionServers(new List<ServerEntry2>
            {
                Server("jp-Tokyo 1", "jp", string.Empty),
                Server("jp-Osaka", "jp", string.Empty),
                Server("us-Dallas", "us", string.Empty),
                Server("jp-Tokyo member", "jp", member)
            });
            using (MainForm main = new MainForm())
            using (ServerListForm form = new ServerListForm(0, main))
            {
                form.Show();
                Application.DoEvents();
                body(form, main);
            }
        });
    }

    [Fact]
    public void SearchFiltersEachGroupAndClearingRestoresIt()
    {
        WithList(form =>
        {
            string memberKey = StringDecoder2.ResolveString(1901958386).ToLower();
            TextBox search = UiThread.Field<TextBox>(form, "searchTextBox");
            search.Text = "tokyo";
            Dictionary<string, string[]> groups = Groups(form);
            Assert.Equal(new[] { "jp-Tokyo 1" }, groups["jp"]);
            Assert.Equal(new[] { "jp-Tokyo member" }, groups[memberKey]);
            Assert.Empty(groups["us"]);
            search.Text = string.Empty;
            groups = Groups(form);
            Assert.Equal(2, groups["jp"].Length);
            Assert.Equal(new[] { "jp-Tokyo member" }, groups[memberKey]);
            Assert.Equal(new[] { "us-Dallas" }, groups["us"]);
            // The refill that follows the members fetch keeps the same rules.
            typeof(ServerListForm).GetMethod("LoadServers", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            groups = Groups(form);
            Assert.Equal(2, groups["jp"].Length);
            Assert.Equal(new[] { "jp-Tokyo member" }, groups[memberKey]);
        });
    }

    [Fact]
    public void PickSavesTheServerAndShowsItOnTheMainWindow()
    {
        WithList((form, main) =>
        {
            FlowLayoutPanel panel = UiThread.Field<FlowLayoutPanel>(form, "serverPanel");
            ListBox us = panel.Controls.OfType<Panel>().Select(p => p.Controls.OfType<ListBox>().First()).First(b => (string)b.Tag == "us");
            us.Visible = true;
            Application.DoEvents();
            typeof(ServerListForm).GetMethod("ServerList_MouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { us, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            Assert.True(form.IsDisposed);
            Assert.Equal("us-Dallas", AppSettings.GetInstance().GetSlotServer(0).mName);
            ComboBox shown = UiThread.Field<Dictionary<int, CountryComboBox>>(main, "serverBoxes")[0];
            Assert.Equal("us-Dallas", ((ServerEntry2)shown.SelectedItem).mName);
            // The box paints the pick's name between the flag and the latency column.
            using (Bitmap bitmap = new Bitmap(shown.Width, shown.ItemHeight))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                typeof(ComboBox).GetMethod("OnDrawItem", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(shown, new object[] { new DrawItemEventArgs(graphics, shown.Font, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, DrawItemState.None, Color.Black, Color.White) });
                int inked = 0;
                for (int x = 25; x < shown.Width - 80; x++)
                {
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        inked += bitmap.GetPixel(x, y).GetBrightness() < 0.5f ? 1 : 0;
                    }
                }
                Assert.True(inked > 20, "no name drawn: " + inked);
            }
        });
    }

    [Fact]
    public void FavouriteSortPutsTheToggledServerFirst()
    {
        AppSettings.GetInstance().SetAllowList(new List<string>());
        WithList(form =>
        {
            ServerEntry2 osaka = AppSettings.GetInstance().GetRegionServers().First(s => s.mName == "jp-Osaka");
            ServerService.ToggleFavorite(osaka);
            Assert.True(ServerService.IsFavorite(osaka));
        });
        WithList(form =>
        {
            FlowLayoutPanel panel = UiThread.Field<FlowLayoutPanel>(form, "serverPanel");
            ListBox jp = panel.Controls.OfType<Panel>().Select(p => p.Controls.OfType<ListBox>().First()).First(b => (string)b.Tag == "jp");
            typeof(ServerListForm).GetField("listBoxUnderMouse", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, jp);
            typeof(ServerListForm).GetMethod("SortByFavorite_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.Equal("jp-Osaka", ((ServerEntry2)jp.Items[0]).mName);
            Assert.Equal(2, SettingsStore.GetSettings().LastSortMode);
        });
        AppSettings.GetInstance().SetAllowList(new List<string>());
    }
}

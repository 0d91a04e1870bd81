/*
 * Builds the main window and the helpers it relies on. ProfileComboBox owner-draws ServerProfile
 * items with an icon and a coloured name. ServerService maps a page kind to the matching list,
 * default server and setter in AppSettings, downloads and parses server lists from JSON into
 * ServerEntry2 objects, and keeps favourites as names in the allow list. MainForm lays out one
 * server box per page, an app box and status labels. It creates the connection manager on the
 * first Connect click and sends every status update to the UI thread through RunOnUiThread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenVPNUtils;
using OpenVPNUtils.States;

/// <summary>
/// Draws each ServerProfile with a 16x16 icon near the left edge and its name 25 pixels in. The
/// name is drawn in MainForm.SelectedColor when the profile's selected flag is set, otherwise in
/// black.
/// </summary>
internal sealed class ProfileComboBox : ComboBox
{
    public ProfileComboBox()
    {
        // OwnerDrawFixed makes OnDrawItem paint every row at one fixed height, and DropDownList
        // lets the user pick items but not type text.
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        // Any exception from clearing the text selection is swallowed so that construction still
        // completes.
        try
        {
            SelectionStart = 0;
            SelectionLength = 0;
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Every drawing error is swallowed, so one faulty item cannot stop the rest of the list from
    /// painting.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {


        try
        {
            e.DrawBackground();
            e.DrawFocusRectangle();
            // Index is -1 when the box paints with no item, so only the background and focus
            // rectangle are drawn and base.OnDrawItem runs.
            if (e.Index >= 0)
            {
                ServerProfile temp = Items[e.Index] as ServerProfile;
                if (temp != null)
                {
                    Icon icon = null;
                    // Tries the icon of the profile's executable first. An empty path, or one that
                    // fails, falls through to the icon of the path resolved below.
                    if (!StringExtensions.IsNullOrEmpty(temp.exe_path))
                    {
                        try
                        {
                            icon = Icon.ExtractAssociatedIcon(temp.exe_path);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (icon == null)
                    {
                        try
                        {
                            icon = Icon.ExtractAssociatedIcon(StringDecoder2.ResolveString(1901946061));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // If both lookups fail the row gets no icon, but its name is still drawn at
                    // the same offset, so names stay aligned.
                    if (icon != null)
                    {
                        try
                        {
                            using (Bitmap bmp = icon.ToBitmap())
                            {
                                e.Graphics.DrawImage(bmp, e.Bounds.Left + 5, e.Bounds.Top + 2, 16, 16);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Disposes the icon in finally whether or not drawing succeeded,
                            // because each paint of a row extracts a new icon.
                            icon.Dispose();
                        }
                    }


                    if (temp.selected)
                    {
                        // Items[e.Index].ToString() returns the profile's name.
                        e.Graphics.DrawString(((object)Items[e.Index]).ToString(), e.Font, new SolidBrush(MainForm.SelectedColor), e.Bounds.Left + 25, e.Bounds.Top);
                    }
                    else
                    {
                        e.Graphics.DrawString(((object)Items[e.Index]).ToString(), e.Font, new SolidBrush(Color.Black), e.Bounds.Left + 25, e.Bounds.Top);
                    }
                    // base.OnDrawItem raises DrawItem, so outside handlers can draw over the row
                    // after this code paints it.
                    base.OnDrawItem(e);
                }
            }
            else
            {
                base.OnDrawItem(e);
            }
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Page kinds: 1 is relay and 3 is streaming. Every other value, including 0 and 4, means the
/// region list, the active server and its setter in the AppSettings singleton.
/// </summary>
internal static class ServerService
{
    private const int RelayKind = 1;
    private const int StreamingKind = 3;

    public static List<ServerEntry2> GetServers(int kind)
    {
        List<ServerEntry2> servers;
        switch (kind)
        {
            case RelayKind:
                servers = AppSettings.GetInstance().GetRelayServers();
                break;
            case StreamingKind:
                servers = AppSettings.GetInstance().GetStreamingServers();
                break;
            default:
                servers = AppSettings.GetInstance().GetRegionServers();
                break;
        }
        // Never returns null, so callers can enumerate the result without a check.
        return servers ?? new List<ServerEntry2>();
    }

    public static ServerEntry2 GetDefaultServer(int kind)
    {
        switch (kind)
        {
            case RelayKind:
                return AppSettings.GetInstance().GetBackupServer();
            case StreamingKind:
                return AppSettings.GetInstance().GetPremiumServer();
            default:
                return AppSettings.GetInstance().GetActiveServer();
        }
    }

    /// <summary>
    /// Stores the choice for the kind's slot and then calls SaveStore straight away, so no separate
    /// save call is needed.
    /// </summary>
    public static void SetActiveServer(int kind, ServerEntry2 server)
    {
        switch (kind)
        {
            case RelayKind:
                AppSettings.GetInstance().SetBackupServer(server);
                break;
            case StreamingKind:
                AppSettings.GetInstance().SetPremiumServer(server);
                break;
            default:
                AppSettings.GetInstance().SetActiveServer(server);
                break;
        }
        AppSettings.GetInstance().SaveStore();
    }

    /// <summary>
    /// Cycles to the next server in the same country and wraps at the end. Countries match after
    /// trimming and lowercasing, and servers match by name. Example: the country list is [A, B, C].
    /// With B selected it returns C, and with C selected (2+1)%3 = 0 returns A. A server alone in
    /// its country comes back unchanged, and a null server returns null.
    /// </summary>
    public static ServerEntry2 GetNextInCountry(int kind, ServerEntry2 server)
    {
        var selected = server;
        if (selected == null)
        {
            return selected;
        }

        var source = GetServers(kind);
        var country = (selected.mCountry ?? string.Empty).Trim().ToLowerInvariant();
        // A null mCountry counts as an empty string, so servers with no country are grouped
        // together.
        var filtered = source.Where(x => x != null && (x.mCountry ?? string.Empty).Trim().ToLowerInvariant() == country).ToList();
        if (filtered.Count <= 1)
        {
            return selected;
        }

        // Matches by GetName, not by reference, so a server object that is not in the list is
        // still found. If the name is not in the filtered list, the first match in that country is
        // returned.
        int currentIndex = filtered.FindIndex(x => x.GetName() == selected.GetName());
        if (currentIndex < 0)
        {
            return filtered[0];
        }
        return filtered[(currentIndex + 1) % filtered.Count];
    }

    /// <summary>
    /// Favourites are kept as server names in the allow list. A missing list means no favourites.
    /// </summary>
    public static bool IsFavorite(ServerEntry2 server)
    {
        var favor = AppSettings.GetInstance().GetAllowList();
        return favor != null && favor.Contains(server.GetName());
    }

    /// <summary>
    /// Adds the server's name to the allow list or removes it, mirrors the result in favor (1 when
    /// added, 0 when removed) and saves the store. A missing list starts out empty.
    /// </summary>
    public static void ToggleFavorite(ServerEntry2 server)
    {
        var list = AppSettings.GetInstance().GetAllowList() ?? new List<string>();
        var ip = server.GetName();
        if (list.Contains(ip))
        {
            list.Remove(ip);
            server.favor = 0;
        }
        else
        {
            list.Add(ip);
            server.favor = 1;
        }

        AppSettings.GetInstance().SetAllowList(list);
        AppSettings.GetInstance().SaveStore();
    }

    /// <summary>
    /// Returns a task that completes with true once the list for this kind is downloaded, parsed
    /// and stored, and with false otherwise. Only TrySetResult is ever called on it, so the task
    /// never faults. If EndpointUrl4 is empty, host initialisation runs first, and its first
    /// callback starts the download while its second completes the task with false.
    /// </summary>
    public static Task<bool> FetchListAsync(int kind)
    {
        var tcs = new TaskCompletionSource<bool>();
        try
        {
            // The kind picks the endpoint path, and DownloadList puts EndpointUrl4 in front of it
            // as the base address.
            var url = kind == RelayKind ? StringDecoder2.ResolveString(1901970586) : kind == StreamingKind ? StringDecoder2.ResolveString(1901979313) : StringDecoder2.ResolveString(1901979269);

            if (string.IsNullOrEmpty(HostSelector.EndpointUrl4))
            {
                HostSelector.Instance.InitializeHosts(() => DownloadList(kind, url, tcs), () => tcs.TrySetResult(false));
            }
            else
            {
                DownloadList(kind, url, tcs);
            }
        }
        catch
        {
            tcs.TrySetResult(false);
        }

        return tcs.Task;
    }

    private static void DownloadList(int kind, string url, TaskCompletionSource<bool> tcs)
    {
        try
        {
            // Posts with an empty body. The callback's first argument, p1, is the response text
            // that ParseList reads.
            new WebRequestClient().StartPost(HostSelector.EndpointUrl4 + url, false, string.Empty, (p1, _) =>
            {
                try
                {
                    // TrySetResult ignores later attempts, so the task keeps whichever result is
                    // set first.
                    tcs.TrySetResult(ParseList(kind, p1));
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            });
        }
        catch
        {
            tcs.TrySetResult(false);
        }
    }

    /// <summary>
    /// Parses the response and replaces the stored list for the kind: 0 for regions, 1 for relays,
    /// 3 for streaming. Blank text, a missing or non-array field, or any other kind such as 4
    /// returns false and stores nothing. Invalid JSON throws here and becomes false in
    /// DownloadList's callback.
    /// </summary>
    private static bool ParseList(int kind, string p1)
    {
        if (string.IsNullOrWhiteSpace(p1)) return false;
        var jsonContent = JObject.Parse(p1);
        var favorIps = AppSettings.GetInstance().GetAllowList();

        switch (kind)
        {
            case 0:
                {
                    if (!(jsonContent[StringDecoder2.ResolveString(1901946453)] is JArray ovpnArray)) return false;
                    var list = new List<ServerEntry2>();
                    // The foreach casts each element to JObject, so a non-object element throws
                    // and the whole list ends as false, leaving the old list in place.
                    foreach (JObject item in ovpnArray)
                    {
                        var sv = new ServerEntry2();
                        sv.mName = GetString(item, StringDecoder2.ResolveString(1901946468));
                        sv.mAddress = GetString(item, StringDecoder2.ResolveString(1901946487));
                        sv.mCountry = GetString(item, StringDecoder2.ResolveString(1901946755));
                        sv.mPack = GetInt(item, StringDecoder2.ResolveString(1901946781));
                        sv.gateway_ip = GetString(item, StringDecoder2.ResolveString(1901946792));
                        sv.mNote = GetString(item, StringDecoder2.ResolveString(1901946814));
                        // game_only is true only when the trimmed field equals the resolved string
                        // exactly.
                        sv.game_only = GetString(item, StringDecoder2.ResolveString(1901946825)) == StringDecoder2.ResolveString(1901970618);
                        // favor is set again from the saved allow list, so favourites stay marked
                        // after every refresh.
                        sv.favor = GetFavor(favorIps, sv);
                        list.Add(sv);
                    }
                    AppSettings.GetInstance().SetRegionServers(list);
                    return true;
                }
            case 1:
                {
                    if (!(jsonContent[StringDecoder2.ResolveString(1901946841)] is JArray ssArray)) return false;
                    var list = new List<ServerEntry2>();
                    foreach (JObject item in ssArray)
                    {
                        var sv = new ServerEntry2();
                        sv.mName = GetString(item, StringDecoder2.ResolveString(1901946468));
                        // Relay entries also carry port, local port, method and password. Both
                        // ports become 0 if missing or unparsable.
                        sv.svNotEncryptSS = GetString(item, StringDecoder2.ResolveString(1901946848));
                        sv.mAddress = GetString(item, StringDecoder2.ResolveString(1901946869));
                        sv.mCountry = GetString(item, StringDecoder2.ResolveString(1901946755));
                        sv.port = GetInt(item, StringDecoder2.ResolveString(1901946626));
                        sv.localport = GetInt(item, StringDecoder2.ResolveString(1901946653));
                        sv.method = GetString(item, StringDecoder2.ResolveString(1901946669));
                        sv.password = GetString(item, StringDecoder2.ResolveString(1901946680));
                        sv.gateway_ip = GetString(item, StringDecoder2.ResolveString(1901946792));
                        sv.favor = GetFavor(favorIps, sv);
                        list.Add(sv);
                    }
                    AppSettings.GetInstance().SetRelayServers(list);
                    return true;
                }
            case 3:
                {
                    if (!(jsonContent[StringDecoder2.ResolveString(1901946697)] is JArray wgArray)) return false;
                    var list = new List<ServerEntry2>();
                    foreach (JObject item in wgArray)
                    {
                        var sv = new ServerEntry2();
                        var name = GetString(item, StringDecoder2.ResolveString(1901946468));
                        // A blank name is replaced by a resolved prefix followed by an integer
                        // field, which is 0 when that field is missing or unparsable.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = StringDecoder2.ResolveString(1901946713) + GetInt(item, StringDecoder2.ResolveString(1901975715)).ToString();
                        }

                        sv.mName = name;
                        sv.mAddress = GetString(item, StringDecoder2.ResolveString(1901946487));
                        // Only streaming entries store their country in lowercase.
                        sv.mCountry = GetString(item, StringDecoder2.ResolveString(1901946755)).ToLowerInvariant();
                        // A missing port defaults to 51820, while a port that is present but
                        // unparsable becomes 0 through GetInt.
                        sv.port = item[StringDecoder2.ResolveString(1901946626)] != null ? GetInt(item, StringDecoder2.ResolveString(1901946626)) : 51820;
                        sv.gateway_ip = GetString(item, StringDecoder2.ResolveString(1901946792));
                        sv.favor = GetFavor(favorIps, sv);
                        list.Add(sv);
                    }
                    AppSettings.GetInstance().SetStreamingServers(list);
                    return true;
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// A missing key gives an empty string, and other values are trimmed. For an object or array
    /// value, ToString gives its JSON text.
    /// </summary>
    private static string GetString(JObject setting, string key)
    {
        var x = setting[key];
        return x != null ? x.ToString().Trim() : string.Empty;
    }

    /// <summary>
    /// TryParse leaves 0 when it fails, so "", "abc" and "99999999999" all give 0, and "8388" gives
    /// 8388.
    /// </summary>
    private static int GetInt(JObject setting, string key)
    {
        int value;
        int.TryParse(GetString(setting, key), out value);
        return value;
    }

    /// <summary>
    /// Returns 1 only when the allow list exists and holds the server's name, otherwise 0.
    /// </summary>
    private static int GetFavor(List<string> favorIps, ServerEntry2 sv)
    {
        if (favorIps == null || !favorIps.Contains(sv.GetName()))
        {
            return 0;
        }

        return 1;
    }
}

/// <summary>
/// The main window: it shows the chosen server of each page, the app of each slot, the connection
/// state, the uptime and the traffic. It must be the first form the program opens.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// The colour of a selected row in the server and profile lists.
    /// </summary>
    public static readonly Color SelectedColor = Color.FromArgb(0, 120, 215);

    /// <summary>
    /// Set by the constructor and cleared on dispose only if it still points at this form, so
    /// disposing an older form cannot clear a newer one.
    /// </summary>
    private static MainForm current;

    /// <summary>
    /// The server pages ServerListForm saves: 0 region, 1 relay, 3 streaming, 4 VPN.
    /// </summary>
    private static readonly int[] serverPages = { 0, 1, 3, 4 };

    /// <summary>
    /// One box per entry of serverPages, keyed by page number, so ShowSlotServer ignores any page
    /// that has no box.
    /// </summary>
    private readonly Dictionary<int, CountryComboBox> serverBoxes = new Dictionary<int, CountryComboBox>();
    private readonly ProfileComboBox appBox = new ProfileComboBox { Width = 220 };
    private readonly Label stateLabel = new Label { AutoSize = true };
    private readonly Label uptimeLabel = new Label { AutoSize = true };
    private readonly Label trafficLabel = new Label { AutoSize = true };
    /// <summary>
    /// Holds one card per OpenVPN profile and is docked to the bottom, above the button bar.
    /// </summary>
    private readonly FlowLayoutPanel profileCards = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown };
    private readonly NotifyIcon trayIcon = new NotifyIcon { ContextMenuStrip = new ContextMenuStrip() };
    /// <summary>
    /// These profiles belong to the form and are disposed together with it.
    /// </summary>
    private readonly List<VpnConnection> profiles = new List<VpnConnection>();
    /// <summary>
    /// Stays null until the first Connect click, and so do the watchdog and usage reporter built
    /// with it.
    /// </summary>
    private VpnConnectionManager2 connectionManager;
    private ConnectionWatchdog connectionWatchdog;
    private UsageReporter2 usageReporter;
    private VpnStateMonitor stateMonitor;

    public MainForm()
    {
        current = this;
        Text = "VPN";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(680, 360);
        // Three columns: caption, value and an optional picker button, which AddRow relies on.
        TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true };
        foreach (int page in serverPages)
        {
            // The lambda captures shownPage, so each row's button opens the list for its own page.
            int shownPage = page;
            serverBoxes[page] = new CountryComboBox { Width = 220 };
            serverBoxes[page].DrawItem += DrawServerName;
            AddRow(table, "Server " + page, serverBoxes[page], () => new ServerListForm(shownPage, this).Show(this));
        }
        // The app row opens ServerPickerForm with type 0, the same slot that ShowSlotApp(0) shows
        // on load.
        AddRow(table, "App", appBox, () => new ServerPickerForm(0, this).Show(this));
        AddRow(table, "State", stateLabel);
        AddRow(table, "Uptime", uptimeLabel);
        AddRow(table, "Traffic", trafficLabel);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        AddButton(buttons, "Connect", () => ToggleConnection());
        AddButton(buttons, "Split tunnel", () => new SplitTunnelForm(this).ShowDialog(this));
        AddButton(buttons, "Settings", () => new SettingsForm().ShowDialog(this));
        AddButton(buttons, "Log", () => new LogViewerForm(this).Show(this));
        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        TabPage serversPage = new TabPage("Servers");
        serversPage.Controls.Add(table);
        tabs.TabPages.Add(serversPage);
        Controls.Add(tabs);
        Controls.Add(profileCards);
        Controls.Add(buttons);
        // Passes this form to UptimeReporter, which updates the status through it.
        UptimeReporter.SetStatusControl(this);
        AddProfileCards();
        try
        {
            ProxyTabInstaller.InstallTab(tabs, this);
        }
        catch (ArgumentException ex)
        {
            // The tab is in; its button's colour is a hidden string that can't be read as a colour here.
            stateLabel.Text = ex.Message;
        }
        trayIcon.Icon = Icon;
        trayIcon.Visible = true;
        try
        {
            // The monitor is disposed with the form. It stays null if creation fails, and the
            // null-conditional dispose below handles that case.
            stateMonitor = VpnStateMonitor.Create(this);
        }
        catch (TypeInitializationException ex)
        {
            // The shared connection state lives in ProgramHelpers, whose secrets are not on this machine.
            stateLabel.Text = ex.InnerException?.Message ?? ex.Message;
        }
        // Fills every server box and the slot 0 app box from the saved settings when the window
        // loads.
        Load += (sender, e) =>
        {
            foreach (int page in serverPages)
            {
                ShowSlotServer(page);
            }
            ShowSlotApp(0);
        };
        Disposed += (sender, e) =>
        {
            if (current == this)
            {
                current = null;
            }
            stateMonitor?.Dispose();
            trayIcon.Dispose();
            foreach (VpnConnection profile in profiles)
            {
                profile.Dispose();
            }
        };
    }

    /// <summary>
    /// A card and a tray submenu for each OpenVPN profile under the fixed config folder, run by the
    /// openvpn program found on the path.
    /// </summary>
    private void AddProfileCards()
    {
        List<string> files = new List<string>();
        try
        {
            // A missing config folder leaves the list empty, so no cards or tray entries are
            // added.
            UtilsHelper.GetConfigFiles(new DirectoryInfo(UtilsHelper.FixedConfigDir), files, null, true);
        }
        catch (DirectoryNotFoundException)
        {
        }
        foreach (string file in files)
        {
            VpnConnection profile = VpnConnection.CreateInFolder(UtilsHelper.LocateOpenVPN(), file, 3, false, this);
            profiles.Add(profile);
            VpnConnectionControl card = new VpnConnectionControl(profile);
            profileCards.Controls.Add(card);
            card.RefreshView();
            // Each profile also gets an entry in the tray icon's context menu, next to its card.
            trayIcon.ContextMenuStrip.Items.Add(profile.GetMenuItem());
        }
    }

    /// <summary>
    /// Connects through the proxy mode's backend, or stops the connection that runs. The one
    /// manager is made on first use.
    /// </summary>
    private Task ToggleConnection()
    {
        // The listeners below are registered only here, once, so repeated clicks do not add
        // duplicate handlers.
        if (connectionManager == null)
        {
            try
            {
                connectionManager = new VpnConnectionManager2();
            }
            catch (TypeInitializationException ex)
            {
                // The backends take their program paths from ProgramHelpers, whose secrets are not on this machine.
                stateLabel.Text = ex.InnerException?.Message ?? ex.Message;
                // Returns a finished task and leaves connectionManager null, so the next click
                // tries to create the manager again.
                return Task.CompletedTask;
            }
            // Reconnects after an unexpected drop while it is armed.
            connectionWatchdog = new ConnectionWatchdog(connectionManager);
            // Listeners may run off the UI thread, so the state text reaches the label through
            // RunOnUiThread.
            connectionManager.AddStateChangedListener(state => RunOnUiThread(() => stateLabel.Text = state.ToString()));
            // Usage is reported while a connection is up; the server's answer can end it, sign out or show a code.
            usageReporter = new UsageReporter2(
                byServer => connectionManager.RequestReconnect(),
                () => { AppSettings.GetInstance().ClearAccount(); connectionManager.RequestReconnect(); },
                code => RunOnUiThread(() => MessageDialog.ShowError(code)));
            connectionManager.AddStateChangedListener(state =>
            {
                // Reporting runs only between Connected and either Disconnected or Error. Other
                // states leave it as it is.
                if (state == ConnectionState2.Connected) usageReporter.Start();
                else if (state == ConnectionState2.Disconnected || state == ConnectionState2.Error) usageReporter.Stop();
            });
            // The speed events carry the running totals, sent then received.
            connectionManager.AddSpeedListener((sent, received) =>
            {
                // RecordTraffic takes received first and sent second, the reverse of the
                // listener's order.
                usageReporter.RecordTraffic(received, sent);
                ShowTraffic(ProgramHelpers.FormatByteSize(sent), ProgramHelpers.FormatByteSize(received));
                // The uptime is refreshed on each speed event and shown as hours, minutes and
                // seconds, for example 01:05:09.
                ShowUptime(connectionManager.GetConnectedDuration().ToString(@"hh\:mm\:ss"));
            });
        }
        // Every click, the first and all later ones, ends in this same call to RunConnectionLoop.
        return connectionManager.RunConnectionLoop();
    }

    /// <summary>
    /// A row of caption and value; with a picker, a round button that opens it.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, string caption, Control value, Action openPicker = null)
    {
        // Adds the caption to the first column and the value to the second.
        table.Controls.Add(new Label { Text = caption, AutoSize = true });
        table.Controls.Add(value);
        if (openPicker == null)
        {
            // Without a picker, the value spans columns two and three, so the next row starts in
            // the first column again.
            table.SetColumnSpan(value, 2);
            return;
        }
        // With a picker, the button fills the third column and calls openPicker on each click.
        RoundedButton button = new RoundedButton { Text = "...", Width = 40 };
        button.Click += (sender, e) => openPicker();
        table.Controls.Add(button);
    }

    private static void AddButton(FlowLayoutPanel panel, string text, Action open)
    {
        Button button = new Button { Text = text, AutoSize = true };
        button.Click += (sender, e) => open();
        panel.Controls.Add(button);
    }

    /// <summary>
    /// Draws a server box item's name; CountryComboBox paints the flag and latency around it.
    /// </summary>
    private static void DrawServerName(object sender, DrawItemEventArgs e)
    {
        // CountryComboBox raises DrawItem for index -1 too, with nothing to name.
        ServerEntry2 server = e.Index >= 0 ? ((ComboBox)sender).Items[e.Index] as ServerEntry2 : null;
        if (server != null)
        {
            // Starts 25 pixels in, to clear the flag area, and uses e.ForeColor so the text
            // follows the selected or normal row colour.
            e.Graphics.DrawString(server.GetName(), e.Font, new SolidBrush(e.ForeColor), e.Bounds.Left + 25, e.Bounds.Top);
        }
    }

    /// <summary>
    /// Shows one item, or none, in a box.
    /// </summary>
    private static void ShowItem(ComboBox box, object item)
    {
        // Clears the box first, so a null item leaves it empty and nothing is selected.
        box.Items.Clear();
        if (item != null)
        {
            box.Items.Add(item);
            // Selecting index 0 makes the closed DropDownList show the single item.
            box.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The live main window, or null before it opens and after it closes.
    /// </summary>
    public static MainForm GetCurrent()
    {
        return current;
    }

    /// <summary>
    /// True refuses a pick in the server list: a blocked server can't be chosen.
    /// </summary>
    public bool IsPickRefused(ServerEntry2 server)
    {
        // A null server is not refused. Only a server whose blocked flag is set is refused.
        return server != null && server.blocked;
    }

    /// <summary>
    /// The encryption label of a server row and its colour; false when the server names no cipher.
    /// </summary>
    public bool TryGetEncryptionLabel(ServerEntry2 server, out SolidBrush color, out string label)
    {
        color = null;
        label = null;
        // A null server or an empty method gives no label, and both out values stay null.
        if (server == null || string.IsNullOrEmpty(server.method))
        {
            return false;
        }
        // Each call returns a new brush.
        color = new SolidBrush(Color.SeaGreen);
        label = server.method;
        return true;
    }

    /// <summary>
    /// Shows the server saved for a page.
    /// </summary>
    public void ShowSlotServer(int page)
    {
        CountryComboBox box;
        if (serverBoxes.TryGetValue(page, out box))
        {
            // Reads the saved server for the page. A page with no box, such as 2, does nothing.
            ShowItem(box, AppSettings.GetInstance().GetSlotServer(page));
        }
    }

    /// <summary>
    /// Shows the app set for a slot.
    /// </summary>
    public void ShowSlotApp(int type)
    {
        ShowItem(appBox, AppSettings.GetInstance().GetSlotApp(type));
    }

    /// <summary>
    /// Shows the connection state; called on the UI thread.
    /// </summary>
    public void SetVpnStateConnection(VPNConnectionState state)
    {
        // Touches the label directly, so it must run on the UI thread. ShowConnectionState calls
        // it from other threads.
        stateLabel.Text = state.ToString();
    }

    /// <summary>
    /// Shows the connection state from any thread.
    /// </summary>
    public void ShowConnectionState(VPNConnectionState state)
    {
        RunOnUiThread(() => SetVpnStateConnection(state));
    }

    /// <summary>
    /// Shows the uptime text.
    /// </summary>
    public void ShowUptime(string uptime)
    {
        RunOnUiThread(() => uptimeLabel.Text = uptime);
    }

    /// <summary>
    /// Shows the byte counts from any thread.
    /// </summary>
    public void ShowTraffic(string sent, string received)
    {
        RunOnUiThread(() => trafficLabel.Text = sent + " / " + received);
    }

    /// <summary>
    /// Does nothing after disposal. Off the UI thread it queues the action with BeginInvoke, or
    /// drops it if the handle is not created yet. On the UI thread it runs the action at once.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
            return;
        }
        action();
    }
}

/*
 * Shows a borderless popup that lists the server entries for one slot page in collapsible groups:
 * favourites, members, then one group per country. The constructor loads entries from AppSettings,
 * and on page 1 it merges private entries. The Load event builds one panel per group, made of a
 * header button and an owner-drawn ListBox whose Tag holds the group key. IsInGroup is the
 * membership rule that filling, searching, sorting and reloading all reuse. A right-click stores
 * the clicked box in listBoxUnderMouse for the context menu handlers, and a left-click saves the
 * entry as the slot's server and closes the form. A worker thread pings gateway addresses in
 * batches and stores round-trip times by gateway through AppSettings, guarded by the proxyEnabled
 * flag and a time check against NtpClock uptime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class ServerListForm : Form
{
    /// <summary>
    /// Slot page index passed to every AppSettings slot call. Page 0 is the only page that marks
    /// entries blocked by package level, and page 1 is the only page that merges private entries.
    /// </summary>
    private int page;
    /// <summary>
    /// Holds the thread started by StartPingCheck; each start replaces the reference with a new
    /// thread.
    /// </summary>
    private Thread pingThread;
    /// <summary>
    /// One menu shared by every group box. The right-click handler shows it and records the clicked
    /// box in listBoxUnderMouse first.
    /// </summary>
    private readonly ContextMenuStrip contextMenu;
    /// <summary>
    /// Its text and image are set on each right-click from whether the clicked entry's name is in
    /// the allow list.
    /// </summary>
    private ToolStripMenuItem favoriteMenuItem;
    private MainForm mainForm;
    /// <summary>
    /// Working list of entries used by BuildGroups and Search_TextChanged. LoadServers replaces it
    /// from AppSettings, and ToggleFavorite_Click replaces it with the updated slot list.
    /// </summary>
    private List<ServerEntry2> servers;
    /// <summary>
    /// When true, the member and country box wheel handlers leave the panel's scroll position
    /// alone.
    /// </summary>
    private bool overrideMouseWheel;
    /// <summary>
    /// One box per group, in the order BuildGroups creates them. Fill, sort and header-click code
    /// loops over this list, and the header clicks use it to collapse every other group.
    /// </summary>
    private List<ListBox> serverListBoxes = new List<ListBox>();
    /// <summary>
    /// Group key of the slot's current server, set in the constructor. BuildGroups opens the member
    /// or country group whose key matches it.
    /// </summary>
    private string currentGroupKey;
    /// <summary>
    /// Set in the constructor when the current server carries the favourite note; BuildGroups then
    /// opens the favourites group.
    /// </summary>
    private bool scrollToFavorites;
    /// <summary>
    /// The box the last right-click landed on. Every menu handler acts on this box and does nothing
    /// while it is null. ApplySavedSort points it at each box in turn and clears it afterwards.
    /// </summary>
    private ListBox listBoxUnderMouse;
    /// <summary>
    /// Static, so all form instances share it. It serialises the write of the ping result
    /// dictionary back into AppSettings.
    /// </summary>
    static readonly object pingLock = new object();
    private ToolStripMenuItem sortByPingMenuItem;
    private ToolStripMenuItem sortByFavoriteMenuItem;
    private ToolStripMenuItem sortByNameMenuItem;
    private ToolStripMenuItem checkPingMenuItem;
    private ToolStripMenuItem scrollToCurrentMenuItem;
    /// <summary>
    /// Starts as Name but is replaced in the constructor by the stored LastSortMode. Each sort
    /// handler saves the mode it applied.
    /// </summary>
    private SortMode sortMode = SortMode.Name;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Display names by lower-case country key, in the order the countries are ranked; the WPF
    /// server view reads it through CountryNames and CountryRanker.
    /// </summary>
    internal static readonly Dictionary<string, string> countryNames = new Dictionary<string, string>
    {
        { StringDecoder2.ResolveString(1901976413), StringDecoder2.ResolveString(1901976404) },
        { StringDecoder2.ResolveString(1901976445), StringDecoder2.ResolveString(1901976436) },
        { StringDecoder2.ResolveString(1901975684), StringDecoder2.ResolveString(1901975699) },
        { StringDecoder2.ResolveString(1901958171), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958162)) },
        { StringDecoder2.ResolveString(1901975715), StringDecoder2.ResolveString(1901975738) },
        { StringDecoder2.ResolveString(1901958194), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958217)) },
        { StringDecoder2.ResolveString(1901958228), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958243)) },
        { StringDecoder2.ResolveString(1901958542), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958533)) },
        { StringDecoder2.ResolveString(1901975754), StringDecoder2.ResolveString(1901975745) },
        { StringDecoder2.ResolveString(1901958560), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958591)) },
        { StringDecoder2.ResolveString(1901975762), StringDecoder2.ResolveString(1901975785) },
        { StringDecoder2.ResolveString(1901975803), StringDecoder2.ResolveString(1901975794) },
        { StringDecoder2.ResolveString(1901958618), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958609)) },
        { StringDecoder2.ResolveString(1901958652), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958411)) },
        { StringDecoder2.ResolveString(1901958422), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958445)) },
        { StringDecoder2.ResolveString(1901975565), StringDecoder2.ResolveString(1901975556) },
        { StringDecoder2.ResolveString(1901958472), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958471)) },
        { StringDecoder2.ResolveString(1901975575), StringDecoder2.ResolveString(1901975598) },
        { StringDecoder2.ResolveString(1901975615), StringDecoder2.ResolveString(1901975606) },
        { StringDecoder2.ResolveString(1901975623), StringDecoder2.ResolveString(1901975646) },
        { StringDecoder2.ResolveString(1901975657), StringDecoder2.ResolveString(1901975648) },
        { StringDecoder2.ResolveString(1901975667), StringDecoder2.ResolveString(1901975946) },
        { StringDecoder2.ResolveString(1901975940), StringDecoder2.ResolveString(1901975955) },
        { StringDecoder2.ResolveString(1901958498), TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958521)) }
    };
    private System.Windows.Forms.Panel separatorPanel;
    /// <summary>
    /// Top-down, non-wrapping, auto-scrolling panel holding one Panel per group. The group boxes
    /// are sized to show every row, so this panel does all the scrolling.
    /// </summary>
    private System.Windows.Forms.FlowLayoutPanel serverPanel;
    private System.Windows.Forms.Label hintLabel;
    /// <summary>
    /// Filters every group as the text changes, through Search_TextChanged.
    /// </summary>
    private PlaceholderTextBox searchTextBox;

    /// <summary>
    /// Stored as an int in the settings' LastSortMode. A stored value matching none of these casts
    /// to an unnamed mode: ApplySavedSort then loops over the boxes, matches no case and sorts
    /// nothing.
    /// </summary>
    private enum SortMode
    {
        Ping = 1,
        Favorite = 2,
        Name = 3
    }

    /// <summary>
    /// Runs in a fixed order. InitializeComponent must come first because later steps use
    /// serverPanel. LoadServers fills servers, but the group boxes do not exist until the Load
    /// handler runs BuildGroups. The menu items are created here, and the slot's current server
    /// decides which group opens on first show.
    /// </summary>
    public ServerListForm(int pageIndex, MainForm owner)
    {
        page = pageIndex;
        mainForm = owner;
        InitializeComponent();
        SettingsStore.LoadSettings();
        sortMode = (SortMode)SettingsStore.GetSettings().LastSortMode;
        // DoubleBuffered is protected on FlowLayoutPanel, so it is set through reflection to
        // reduce flicker when groups expand and the panel scrolls. The null-conditional skips the
        // call if the property is not found.
        typeof(System.Windows.Forms.FlowLayoutPanel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(serverPanel, true, null);
        LoadServers();
        if (pageIndex == 1)
        {
            // Only page 1 fetches private entries. The fetch callback calls LoadServers again, so
            // the list can be refilled after the form is shown.
            LoadPrivateServers();
        }
        // Deferred to Load so that serverPanel has its final client width when group widths are
        // computed, and so the form has a window for the BeginInvoke calls BuildGroups queues.
        // ApplySavedSort needs the boxes BuildGroups creates.
        this.Load += (object sender, EventArgs args) =>
        {
            BuildGroups();
            ApplySavedSort();
        };
        if (serverListBoxes.All(box => box.Items.Count == 0))
        {
            AppSettings.GetInstance().GetConnectCount();
        }
        // May start a background ping run as soon as the form is built.
        CheckPingIfExpired();

        // The favourite toggle is the first menu item; its text is replaced on every right-click.
        favoriteMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957440)) };
        favoriteMenuItem.Click += ToggleFavorite_Click;
        contextMenu = new System.Windows.Forms.ContextMenuStrip();
        contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { favoriteMenuItem });

        sortByPingMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901959812)) };
        sortByPingMenuItem.Click += SortByPing_Click;
        contextMenu.Items.Add(sortByPingMenuItem);

        sortByFavoriteMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901959864)) };
        sortByFavoriteMenuItem.Click += SortByFavorite_Click;
        contextMenu.Items.Add(sortByFavoriteMenuItem);

        sortByNameMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources2.GetText(StringDecoder2.ResolveString(1901959895)) };
        sortByNameMenuItem.Click += SortByName_Click;
        contextMenu.Items.Add(sortByNameMenuItem);

        checkPingMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources2.GetText(StringDecoder2.ResolveString(1901959933)), ForeColor = Color.Black, Enabled = true };
        // Refuses to start while a run is in progress (proxyEnabled true) or within 300 seconds of
        // the last completed run. GetLatency holds the uptime in seconds when a run last finished,
        // or double.MinValue if none has. Example: last 1000, now 1200 gives 200, which is under
        // 300, so nothing starts.
        checkPingMenuItem.Click += (sender2, args2) =>
        {
            var InitConfig = AppSettings.GetInstance();
            if (InitConfig.proxyEnabled)
                return;
            var now = NtpClock.GetUptime().TotalSeconds;
            var last = InitConfig.GetLatency();
            if (last > double.MinValue && now - last < 300)
            {
                return; // Cooldown 5 phút
            }

            InitConfig.proxyEnabled = false;
            // Writes the elapsed seconds and the 300 second limit to the console before the run
            // starts.
            Console.WriteLine(string.Format(StringDecoder2.ResolveString(1901959717), now - last) + 300.ToString() + StringDecoder2.ResolveString(1901959776));

            // Chạy Ping nền mạnh cực hạng
            StartPingCheck();
        };
        contextMenu.Items.Add(checkPingMenuItem);

        // Re-evaluates the ping item every time the menu opens, so its enabled state follows the
        // cooldown and any run in progress.
        contextMenu.Opening += ContextMenu_Opening;

        scrollToCurrentMenuItem = new System.Windows.Forms.ToolStripMenuItem { Text = TextResources2.GetText(StringDecoder2.ResolveString(1901959704)) };
        // Scrolls the group panel that holds the right-clicked box into view. The box's parent is
        // the group Panel built in BuildGroups.
        scrollToCurrentMenuItem.Click += (sender3, args3) =>
        {
            if (listBoxUnderMouse == null)
            {
                return;
            }
            if (listBoxUnderMouse.Parent is System.Windows.Forms.Panel panel2)
            {
                serverPanel.ScrollControlIntoView(panel2);
            }
        };
        contextMenu.Items.Add(scrollToCurrentMenuItem);

        // Maps the slot's current server to the group to open. The favourite note sets
        // scrollToFavorites, and the member note selects the member key. Any other note, or no
        // note, selects the raw mCountry value, which BuildGroups compares case-insensitively.
        var currentServer = AppSettings.GetInstance().GetSlotServer(pageIndex);
        if (currentServer != null)
        {
            if (!string.IsNullOrWhiteSpace(currentServer.mNote))
            {
                var note = currentServer.mNote.Trim();
                if (note.Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase))
                {
                    scrollToFavorites = true;
                }
                else if (note.Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase))
                {
                    currentGroupKey = StringDecoder2.ResolveString(1901958386);
                }
                else
                {
                    currentGroupKey = currentServer.mCountry;
                }
            }
            else
            {
                currentGroupKey = currentServer.mCountry;
            }
        }
    }

    /// <summary>
    /// Enables the ping item only when no run is in progress and at least 300 seconds have passed
    /// since the last completed run. A negative difference is taken to have crossed a day and gets
    /// 86400 added. Example: now 100, last 86300 gives -86200, plus 86400 is 200, so the item is
    /// disabled and grayed.
    /// </summary>
    private void UpdateCheckPingItem()
    {
        AppSettings InitConfig = AppSettings.GetInstance();
        double now = NtpClock.GetUptime().TotalSeconds;
        double last = InitConfig.GetLatency();
        bool enable = true;

        if (InitConfig.proxyEnabled)
            enable = false;

        if (last > double.MinValue)
        {
            double diff = now - last;
            if (diff < 0)
                diff += 86400;
            if (diff < 300)
                enable = false;
        }

        checkPingMenuItem.Enabled = enable;
        checkPingMenuItem.ForeColor = enable ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
    }

    /// <summary>
    /// Windows shell natural string comparison, in which runs of digits compare as numbers;
    /// NaturalNameComparer uses it.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string p0, string p1);
    /// <summary>
    /// Flag images keyed by lower-case country, compared case-insensitively. Null results are
    /// cached too, so a missing resource is looked up once. The cache is static, so it is shared
    /// across form instances.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Drawing.Image> flagCache = new System.Collections.Generic.Dictionary<string, System.Drawing.Image>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Star images and brushes are static and created once, then reused by every
    /// ServerList_DrawItem call.
    /// </summary>
    private static readonly System.Drawing.Image favoriteImage = AppResources.FavoriteImage();
    private static readonly System.Drawing.Image notFavoriteImage = AppResources.NotFavoriteImage();
    private static readonly System.Drawing.Brush blockedBrush = System.Drawing.Brushes.Gray;
    private static readonly System.Drawing.Brush normalBrush = System.Drawing.Brushes.Black;
    /// <summary>
    /// Built once from MainForm.SelectedColor; selected rows draw their text with it.
    /// </summary>
    private static readonly System.Drawing.Brush selectedBrush = new System.Drawing.SolidBrush(MainForm.SelectedColor);
    private static readonly System.Drawing.Brush redBrush = System.Drawing.Brushes.Red;
    private static readonly System.Drawing.Brush greenBrush = System.Drawing.Brushes.Green;
    private static readonly System.Drawing.Brush orangeBrush = System.Drawing.Brushes.Orange;

    /// <summary>
    /// Re-applies the saved sort to every box. The sort handlers only act on listBoxUnderMouse, so
    /// that field is pointed at each box in turn and reset to null afterwards, which leaves no
    /// stale target for a later menu click. Name mode returns at once and leaves boxes in list
    /// order. Each handler call also saves the settings again.
    /// </summary>
    private void ApplySavedSort()
    {
        if (sortMode == SortMode.Name)
        {
            return;
        }
        foreach (ListBox ll in serverListBoxes)
        {
            listBoxUnderMouse = ll;
            switch (this.sortMode)
            {
                case SortMode.Name:
                    SortByName_Click(null, EventArgs.Empty);
                    break;
                case SortMode.Ping:
                    SortByPing_Click(null, EventArgs.Empty);
                    break;
                case SortMode.Favorite:
                    SortByFavorite_Click(null, EventArgs.Empty);
                    break;
            }
        }
        listBoxUnderMouse = null;
    }

    /// <summary>
    /// Runs just before the context menu becomes visible.
    /// </summary>
    private void ContextMenu_Opening(object sender, CancelEventArgs args)
    {
        UpdateCheckPingItem();
    }

    /// <summary>
    /// Sorts the box's current items with StrCmpLogicalW, so "Node 2" comes before "Node 10". It
    /// then rebuilds the box inside BeginUpdate/EndUpdate and persists Name as the mode.
    /// </summary>
    private void SortByName_Click(object sender, EventArgs args)
    {
        if (listBoxUnderMouse == null)
        {
            return;
        }
        var array = listBoxUnderMouse.Items.OfType<ServerEntry2>().ToArray();
        System.Array.Sort<ServerEntry2>(array, new NaturalNameComparer());
        listBoxUnderMouse.BeginUpdate();
        listBoxUnderMouse.Items.Clear();
        listBoxUnderMouse.Items.AddRange(array);
        listBoxUnderMouse.EndUpdate();
        this.sortMode = SortMode.Name;
        SettingsStore.GetSettings().LastSortMode = (int)this.sortMode;
        SettingsStore.SaveSettings();
    }

    /// <summary>
    /// Rebuilds the box from AppSettings' slot list rather than from its current items, so a search
    /// filter on the box is dropped. Entries are chosen by the box Tag with the favourite, member
    /// or country rule, and each gets its duration from the ping dictionary by gateway_ip.
    /// Unmeasured (0) and failed (-1) entries sort last.
    /// </summary>
    private void SortByPing_Click(object sender, EventArgs args)
    {
        if (listBoxUnderMouse == null)
        {
            return;
        }
        string tag = listBoxUnderMouse.Tag?.ToString().ToLower();
        var slotServers = AppSettings.GetInstance().GetSlotServers(page);
        // A missing ping dictionary becomes an empty one, so entries keep whatever duration they
        // already had.
        var pongs = AppSettings.GetInstance().GetNameCounts() ?? new Dictionary<string, int>();
        var sortedItems11 = (tag == StringDecoder2.ResolveString(1901958158) ? slotServers.Where((ServerEntry2 e) => e.mNote?.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase) ?? false) :
                              (tag == StringDecoder2.ResolveString(1901958386) ? slotServers.Where((ServerEntry2 e) => e.mNote?.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase) ?? false) :
                              slotServers.Where((ServerEntry2 e) => e.mCountry?.Trim().ToLower() == tag && (e.mNote == null || (!e.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase) && !e.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase))))))
                              .Select(added =>
                              {
                                  if (!string.IsNullOrEmpty(added.gateway_ip) && pongs.TryGetValue(added.gateway_ip, out int dur))
                                  {
                                      added.duration = dur;
                                  }
                                  return added;
                              })
                              .OrderBy(added => added.duration <= 0 ? int.MaxValue : added.duration).ToArray();

        listBoxUnderMouse.BeginUpdate();
        listBoxUnderMouse.Items.Clear();
        listBoxUnderMouse.Items.AddRange(sortedItems11);
        listBoxUnderMouse.EndUpdate();
        this.sortMode = SortMode.Ping;
        SettingsStore.GetSettings().LastSortMode = (int)this.sortMode;
        SettingsStore.SaveSettings();
    }

    /// <summary>
    /// Moves entries with favor above zero to the front and keeps the original order inside each
    /// part by carrying each item's index. Example: A(0), B(1), C(0), D(1) becomes B, D, A, C.
    /// Membership does not change, only order.
    /// </summary>
    private void SortByFavorite_Click(object sender, EventArgs args)
    {
        if (listBoxUnderMouse == null)
        {
            return;
        }
        var sortedItems = listBoxUnderMouse.Items.OfType<ServerEntry2>().Select((ServerEntry2 e, int index) => new
        {
            _server = e,
            _favor = ((e.favor <= 0) ? 0 : 1),
            _index = index
        }).ToList().OrderByDescending(i => i._favor).ThenBy(it => it._index).Select(it => it._server).ToArray();
        listBoxUnderMouse.BeginUpdate();
        listBoxUnderMouse.Items.Clear();
        listBoxUnderMouse.Items.AddRange(sortedItems);
        listBoxUnderMouse.EndUpdate();
        this.sortMode = SortMode.Favorite;
        SettingsStore.GetSettings().LastSortMode = (int)this.sortMode;
        SettingsStore.SaveSettings();
    }

    /// <summary>
    /// Rebuilds every group from scratch. Favourites come first, then members, then one group per
    /// country in key order. Each group is an auto-sizing Panel holding a 36 px header button and a
    /// hidden owner-drawn ListBox whose height fits all rows. Entries with a blank country and
    /// neither note appear in no group.
    /// </summary>
    private void BuildGroups()
    {
        serverPanel.Controls.Clear();
        // Leaves room for the panel's vertical scroll bar plus 20 px. Example: client width 770
        // with a 17 px scroll bar gives 733.
        int availableWidth = serverPanel.ClientSize.Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - 20;
        var favouriteServers = this.servers.Where((ServerEntry2 e) => e.mNote != null && e.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase)).ToList();
        // Country groups take entries that have a country and neither the favourite nor the member
        // note, grouped by the raw mCountry value and ordered by that key.
        var countryGroups = this.servers.Where((ServerEntry2 e) => !string.IsNullOrWhiteSpace(e.mCountry) && (e.mNote == null || (!e.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase) && !e.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase)))).GroupBy((ServerEntry2 e) => e.mCountry).OrderBy((System.Linq.IGrouping<string, ServerEntry2> e) => e.Key);
        // The favourites group is built only when at least one entry carries the favourite note.
        if (CollectionHelpers.ListHasItems(favouriteServers))
        {
            // Favorite group
            var btnFav = new System.Windows.Forms.Button
            {
                Text = StringDecoder2.ResolveString(1901959804) + TextResources2.GetText(StringDecoder2.ResolveString(1901960074)),
                Height = 36,
                Width = availableWidth,
                FlatStyle = System.Windows.Forms.FlatStyle.Standard,
                Font = new System.Drawing.Font(StringDecoder2.ResolveString(1901973582), 9.75f, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                BackColor = System.Drawing.Color.LightGreen,
                Padding = new System.Windows.Forms.Padding(10, 0, 20, 0)
            };

            // The count sits inside the header button, 73 px from its right end and 10 px down.
            var countFav = new System.Windows.Forms.Label
            {
                Text = string.Format(StringDecoder2.ResolveString(1901960087), favouriteServers.Count),
                Font = new System.Drawing.Font(StringDecoder2.ResolveString(1901974888), 9f, System.Drawing.FontStyle.Regular),
                ForeColor = System.Drawing.Color.Gray,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Location = new System.Drawing.Point(availableWidth - 73, 10)
            };

            // Hidden until its header is clicked. Rows are 25 px and drawn by ServerList_DrawItem.
            // IntegralHeight false lets the height be set to exactly rows × 25.
            var favBox = new System.Windows.Forms.ListBox
            {
                Visible = false,
                Width = availableWidth,
                Margin = System.Windows.Forms.Padding.Empty,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed,
                Font = new System.Drawing.Font(StringDecoder2.ResolveString(1901973582), 10.5f),
                ItemHeight = 25,
                IntegralHeight = false
            };
            // This Tag key is what IsInGroup, FillListBoxes and the sort and reload code match to
            // choose the favourite rule.
            favBox.Tag = StringDecoder2.ResolveString(1901958158);
            favBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(ServerList_DrawItem);
            foreach (var s in favouriteServers)
            {
                favBox.Items.Add(s);
            }
            this.serverListBoxes.Add(favBox);
            // Falls back to 25 if ItemHeight reads as zero. Example: 12 entries give a 300 px box.
            int itemHeightF = favBox.ItemHeight > 0 ? favBox.ItemHeight : 25;
            favBox.Height = favBox.Items.Count * itemHeightF;

            // Clears WS_VSCROLL (0x00200000) from the box's GWL_STYLE (-16), then calls
            // SetWindowPos with NOSIZE, NOMOVE, NOZORDER and FRAMECHANGED so the frame change
            // takes effect. Next it hides every other box and toggles this one, keeping only one
            // group open. It records the header's distance from the top of the visible area and
            // restores it after layout. Example: header at content y 400 with scroll 250 keeps
            // 150; if layout moves it to 300, the new scroll is 150.
            btnFav.Click += (sender, args) =>
            {
                int style = NativeWindowMethods.GetWindowLong(favBox.Handle, -16);
                style &= ~0x00200000;
                NativeWindowMethods.SetWindowLong(favBox.Handle, -16, style);

                NativeWindowMethods.SetWindowPos(favBox.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);

                int favIdx = btnFav.Parent.Top + btnFav.Top;
                Point asPanFav = serverPanel.AutoScrollPosition;
                asPanFav = new Point(-asPanFav.X, -asPanFav.Y);
                int relYFav = favIdx - asPanFav.Y;

                serverPanel.SuspendLayout();
                foreach (ListBox lb in serverListBoxes)
                {
                    if (lb != favBox) lb.Visible = false;
                }
                favBox.Visible = !favBox.Visible;
                serverPanel.ResumeLayout(true);

                int newYFav = btnFav.Parent.Top + btnFav.Top - relYFav;
                serverPanel.AutoScrollPosition = new Point(0, newYFav);
            };

            // Forwards the wheel to the panel. AutoScrollPosition reads negative and is set
            // positive, hence the negations. Example: scrolled 200 with a delta of 120 sets 80.
            favBox.MouseWheel += (sender, args) =>
            {
                int delta = args.Delta;
                serverPanel.AutoScrollPosition = new System.Drawing.Point(-serverPanel.AutoScrollPosition.X, -serverPanel.AutoScrollPosition.Y - delta);
            };
            // Selection, the context menu and picking an entry all go through
            // ServerList_MouseDown.
            favBox.MouseDown += this.ServerList_MouseDown;

            btnFav.Controls.Add(countFav);
            // GrowAndShrink lets the panel follow its box being shown or hidden, so the flow
            // layout below it moves up or down.
            var mGroupMemberInFavor = new System.Windows.Forms.Panel
            {
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Margin = new System.Windows.Forms.Padding(5, 1, 5, 1),
                Padding = new System.Windows.Forms.Padding(0),
                Width = availableWidth
            };
            mGroupMemberInFavor.Controls.Add(btnFav);
            mGroupMemberInFavor.Controls.Add(favBox);
            // Places the box 2 px below the header inside the group panel.
            favBox.Top = btnFav.Bottom + 2;

            // Two nested BeginInvoke calls defer the work: the first waits until the form is shown
            // and clicks the header, the second waits for that layout to settle. The current
            // server is then found by GetName, selected, and scrolled to 30 px below the top,
            // clamped between 0 and the scroll maximum. Example: group panel top 0, box top 38,
            // row 5 at 125 gives y 163 and a scroll of 133.
            if (this.scrollToFavorites)
            {
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                {
                    btnFav.PerformClick();
                    this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                    {
                        var current = AppSettings.GetInstance().GetSlotServer(page);
                        if (current != null)
                        {
                            for (int i = 0; i < favBox.Items.Count; i++)
                            {
                                var item = favBox.Items[i] as ServerEntry2;
                                if (item != null && item.GetName() == current.GetName())
                                {
                                    favBox.SelectedIndex = i;
                                    // Calculate exact Y position within serverPanel
                                    System.Drawing.Point itemLoc = favBox.GetItemRectangle(i).Location;
                                    itemLoc.Offset(favBox.Left, favBox.Top);
                                    itemLoc.Offset(mGroupMemberInFavor.Left, mGroupMemberInFavor.Top);
                                    int targetScrollY = itemLoc.Y - 30;
                                    serverPanel.VerticalScroll.Value = Math.Min(Math.Max(0, targetScrollY), serverPanel.VerticalScroll.Maximum);
                                    serverPanel.PerformLayout();
                                    break;
                                }
                            }
                        }
                    }));
                }));
            }

            // Adding the group panel lets the flow layout stack it below the groups added before
            // it.
            serverPanel.Controls.Add(mGroupMemberInFavor);
        }

        // Members group
        var memberServers = this.servers.Where(m => m.mNote != null && m.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase)).ToList();
        // The member group mirrors the favourites group, keyed by the member key. It lists entries
        // carrying the member note, including the private entries LoadPrivateServers marks that
        // way.
        if (CollectionHelpers.ListHasItems(memberServers))
        {
            string memberKey = StringDecoder2.ResolveString(1901958386);
            int memberCount = memberServers.Count;
            var mGroupMember = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(5, 1, 5, 1),
                Padding = new Padding(0),
                Width = availableWidth
            };
            var btnFolder = new Button
            {
                Text = StringDecoder2.ResolveString(1901960099),
                Height = 36,
                Width = availableWidth,
                FlatStyle = FlatStyle.Standard,
                Font = new Font(StringDecoder2.ResolveString(1901973582), 9.75f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.LightSkyBlue,
                Padding = new Padding(10, 0, 20, 0),
                Tag = mGroupMember
            };
            var countLabel = new Label
            {
                Text = string.Format(StringDecoder2.ResolveString(1901960087), memberCount),
                Font = new Font(StringDecoder2.ResolveString(1901974888), 9f, FontStyle.Regular),
                ForeColor = Color.Gray,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(availableWidth - 73, 10),
                BackColor = Color.Transparent,
                Parent = btnFolder
            };
            var mServerBox = new ListBox
            {
                Visible = false,
                Width = availableWidth,
                Margin = Padding.Empty,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                Font = new Font(StringDecoder2.ResolveString(1901973582), 10.5f),
                ItemHeight = 25,
                IntegralHeight = false,
                ScrollAlwaysVisible = false,
                FormattingEnabled = true,
                DisplayMember = string.Empty
            };
            mServerBox.Tag = memberKey; // Match note exactly for search
            mServerBox.DrawItem += ServerList_DrawItem;

            foreach (ServerEntry2 s in memberServers)
            {
                mServerBox.Items.Add(s);
            }
            serverListBoxes.Add(mServerBox);
            int itemHeight = mServerBox.ItemHeight > 0 ? mServerBox.ItemHeight : 25;
            mServerBox.Height = mServerBox.Items.Count * itemHeight;
            // Same collapse-and-keep-position steps as the favourites header, except the new
            // scroll adds the header's Bottom instead of its Top. Example: group panel at 400 with
            // scroll 250 keeps 150; after layout moves it to 300, the scroll becomes 300 + 36 -
            // 150 = 186.
            btnFolder.Click += (sender, args) =>
            {
                int style = NativeWindowMethods.GetWindowLong(mServerBox.Handle, -16);
                style &= ~0x00200000;
                NativeWindowMethods.SetWindowLong(mServerBox.Handle, -16, style);

                NativeWindowMethods.SetWindowPos(mServerBox.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);

                int memIdx = btnFolder.Parent.Top + btnFolder.Top;
                Point asPanMem = serverPanel.AutoScrollPosition;
                asPanMem = new Point(-asPanMem.X, -asPanMem.Y);
                int relYMem = memIdx - asPanMem.Y;

                serverPanel.SuspendLayout();
                foreach (ListBox lb in serverListBoxes)
                {
                    if (lb != mServerBox) lb.Visible = false;
                }
                mServerBox.Visible = !mServerBox.Visible;
                serverPanel.ResumeLayout(true);

                int newYMem = btnFolder.Parent.Top + btnFolder.Bottom - relYMem;
                serverPanel.AutoScrollPosition = new Point(0, newYMem);
            };
            // Unlike the favourites box, this handler honours overrideMouseWheel.
            mServerBox.MouseWheel += MemberList_MouseWheel;
            mServerBox.MouseDown += ServerList_MouseDown;

            btnFolder.Controls.Add(countLabel);
            mGroupMember.Controls.Add(btnFolder);
            mGroupMember.Controls.Add(mServerBox);
            mServerBox.Top = btnFolder.Bottom + 2;

            // Opens this group on first show when the constructor matched the current server to
            // the member key, then selects and scrolls to that server as the favourites group
            // does.
            if (!string.IsNullOrEmpty(this.currentGroupKey) && this.currentGroupKey.Equals(memberKey, StringComparison.OrdinalIgnoreCase))
            {
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                {
                    btnFolder.PerformClick();
                    this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                    {
                        var current = AppSettings.GetInstance().GetSlotServer(page);
                        if (current != null && mServerBox != null && mGroupMember != null)
                        {
                            for (int i = 0; i < mServerBox.Items.Count; i++)
                            {
                                var item = mServerBox.Items[i] as ServerEntry2;
                                if (item != null && item.GetName() == current.GetName())
                                {
                                    mServerBox.SelectedIndex = i;
                                    System.Drawing.Point itemLoc = mServerBox.GetItemRectangle(i).Location;
                                    itemLoc.Offset(mServerBox.Left, mServerBox.Top);
                                    itemLoc.Offset(mGroupMember.Left, mGroupMember.Top);
                                    int targetScrollY = itemLoc.Y - 30;
                                    serverPanel.VerticalScroll.Value = Math.Min(Math.Max(0, targetScrollY), serverPanel.VerticalScroll.Maximum);
                                    serverPanel.PerformLayout();
                                    break;
                                }
                            }
                        }
                    }));
                }));
            }

            serverPanel.Controls.Add(mGroupMember);
        }
        // One group per country key. The lower-cased key is used for the display name, the flag
        // resource and the Tag.
        foreach (var group in countryGroups)
        {
            string countryName = group.Key.ToLower();
            // Falls back to the key itself when countryNames has no display name for it.
            string str2 = (!countryNames.ContainsKey(countryName)) ? countryName : countryNames[countryName];
            // The flag is looked up from resources under the prefixed key; a missing resource
            // gives null and the header has no image.
            Image icon = AppResources.GetResourceManager().GetObject("manufacture_" + countryName) as Image;
            // The count shown in the header; the group is skipped when it is zero.
            int groupNonMemberCount = group.Count((ServerEntry2 l) => string.IsNullOrWhiteSpace(l.mNote) || !l.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase));
            if (groupNonMemberCount != 0)
            {
                Panel mGroupMember = new Panel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(5, 1, 5, 1),
                    Padding = new Padding(0),
                    Width = availableWidth
                };
                Button btnFolder = new Button
                {
                    Text = StringDecoder2.ResolveString(1901959804) + str2,
                    Height = 36,
                    Width = availableWidth,
                    FlatStyle = FlatStyle.Standard,
                    Font = new Font(StringDecoder2.ResolveString(1901973582), 9.75f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ImageAlign = ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    BackColor = Color.White,
                    Padding = new Padding(10, 0, 20, 0),
                    Tag = mGroupMember
                };
                Label countLabel = new Label
                {
                    Text = string.Format(StringDecoder2.ResolveString(1901960087), groupNonMemberCount),
                    Font = new Font(StringDecoder2.ResolveString(1901974888), 9f, FontStyle.Regular),
                    ForeColor = Color.Gray,
                    AutoSize = true,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(availableWidth - 73, 10),
                    BackColor = Color.Transparent,
                    Parent = btnFolder
                };

                // The flag is copied into a new 20×14 bitmap for the header image.
                Size newSize = new Size(20, 14);
                if (icon != null)
                {
                    btnFolder.Image = new Bitmap(icon, newSize);
                }
                ListBox mServerBox = new ListBox
                {
                    Visible = false,
                    Width = availableWidth,
                    Margin = Padding.Empty,
                    BorderStyle = BorderStyle.None,
                    DrawMode = DrawMode.OwnerDrawFixed,
                    Font = new Font(StringDecoder2.ResolveString(1901973582), 10.5f),
                    ItemHeight = 25,
                    IntegralHeight = false,
                    ScrollAlwaysVisible = false,
                    FormattingEnabled = true,
                    DisplayMember = StringDecoder2.ResolveString(1901960116)
                };
                mServerBox.Tag = countryName; // Store country key in Tag for search
                mServerBox.DrawItem += ServerList_DrawItem;

                // Thêm items vào ListBox
                foreach (var server in group)
                {
                    mServerBox.Items.Add(server);
                }
                serverListBoxes.Add(mServerBox);

                // Điều chỉnh chiều cao ListBox
                int itemHeight = mServerBox.ItemHeight > 0 ? mServerBox.ItemHeight : 25;
                mServerBox.Height = mServerBox.Items.Count * itemHeight;

                // Same collapse and scroll restore as the member header; the new scroll position
                // adds the header's Bottom.
                btnFolder.Click += (sender, args) =>
                {
                    int style = NativeWindowMethods.GetWindowLong(mServerBox.Handle, -16);
                    style &= ~0x00200000;
                    NativeWindowMethods.SetWindowLong(mServerBox.Handle, -16, style);

                    NativeWindowMethods.SetWindowPos(mServerBox.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);

                    int groupIdx = btnFolder.Parent.Top + btnFolder.Top;
                    Point asPan = serverPanel.AutoScrollPosition;
                    asPan = new Point(-asPan.X, -asPan.Y);
                    int relativeYGroup = groupIdx - asPan.Y;

                    serverPanel.SuspendLayout();
                    foreach (ListBox lb in serverListBoxes)
                    {
                        if (lb != mServerBox) lb.Visible = false;
                    }
                    mServerBox.Visible = !mServerBox.Visible;
                    serverPanel.ResumeLayout(true);

                    int newYGroup = btnFolder.Parent.Top + btnFolder.Bottom - relativeYGroup;
                    serverPanel.AutoScrollPosition = new Point(0, newYGroup);
                };
                // Honours overrideMouseWheel like the member box.
                mServerBox.MouseWheel += CountryList_MouseWheel;
                mServerBox.MouseDown += this.ServerList_MouseDown;
                btnFolder.Controls.Add(countLabel);
                mGroupMember.Controls.Add(btnFolder);
                mGroupMember.Controls.Add(mServerBox);
                mServerBox.Top = btnFolder.Bottom + 2;

                // The raw country key is compared case-insensitively with currentGroupKey, so a
                // current server in country "Us" opens the group keyed "US".
                if (!string.IsNullOrEmpty(this.currentGroupKey) && this.currentGroupKey.Equals(group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                    {
                        btnFolder.PerformClick();
                        this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
                        {
                            var current = AppSettings.GetInstance().GetSlotServer(page);
                            if (current != null && mServerBox != null && mGroupMember != null)
                            {
                                for (int i = 0; i < mServerBox.Items.Count; i++)
                                {
                                    var item = mServerBox.Items[i] as ServerEntry2;
                                    if (item != null && item.GetName() == current.GetName())
                                    {
                                        mServerBox.SelectedIndex = i;
                                        System.Drawing.Point itemLoc = mServerBox.GetItemRectangle(i).Location;
                                        itemLoc.Offset(mServerBox.Left, mServerBox.Top);
                                        itemLoc.Offset(mGroupMember.Left, mGroupMember.Top);
                                        int targetScrollY = itemLoc.Y - 30;
                                        serverPanel.VerticalScroll.Value = Math.Min(Math.Max(0, targetScrollY), serverPanel.VerticalScroll.Maximum);
                                        serverPanel.PerformLayout();
                                        break;
                                    }
                                }
                            }
                        }));
                    }));
                }
                serverPanel.Controls.Add(mGroupMember);
            }
        }
    }

    /// <summary>
    /// Adds the selected entry's GetName to the allow list, or removes it if present, and saves the
    /// list. It then recomputes favor on every slot entry and stores those back. Only the star
    /// changes: group membership follows the note, not favor. The box reload is deferred with
    /// BeginInvoke so it runs after the click handler returns, and listBoxUnderMouse is cleared
    /// there.
    /// </summary>
    private void ToggleFavorite_Click(object sender, EventArgs args)
    {
        if (this.listBoxUnderMouse == null)
        {
            return;
        }
        ServerEntry2 currentItem = this.listBoxUnderMouse.SelectedItem as ServerEntry2;
        if (currentItem != null)
        {
            // Captured before the deferred reload so the favourite or member check uses the Tag as
            // it was at click time.
            var currentTag = this.listBoxUnderMouse.Tag?.ToString()?.ToLower();
            // A null allow list is treated as empty, so the first toggle adds the name.
            var favorUrls = AppSettings.GetInstance().GetAllowList() ?? new System.Collections.Generic.List<string>();
            if (favorUrls.Contains(currentItem.GetName()))
            {
                favorUrls.Remove(currentItem.GetName());
                AppSettings.GetInstance().SetAllowList(favorUrls);
            }
            else
            {
                favorUrls.Add(currentItem.GetName());
                AppSettings.GetInstance().SetAllowList(favorUrls);
            }
            var updatedServers = AppSettings.GetInstance().GetSlotServers(page);
            foreach (ServerEntry2 item in updatedServers)
            {
                item.favor = favorUrls.Contains(item.GetName()) ? 1 : 0;
            }

            AppSettings.GetInstance().SetSlotServers(page, updatedServers);
            servers = updatedServers;

            this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate ()
            {
                this.ReloadListBox(this.listBoxUnderMouse);
                // Favourite and member boxes are forced visible after the reload; country boxes
                // keep their current visibility.
                if (currentTag == StringDecoder2.ResolveString(1901958386) || currentTag == StringDecoder2.ResolveString(1901958158))
                {
                    this.listBoxUnderMouse.Visible = true;
                    this.listBoxUnderMouse.Refresh();
                }
                this.listBoxUnderMouse = null;
            }));
        }
    }

    /// <summary>
    /// Handles only left and right buttons. A press on a row selects it. Right opens the context
    /// menu for that box, and left makes the row the slot's server, saves it, tells the main form
    /// and closes. A press below the last row hides the menu.
    /// </summary>
    private void ServerList_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right && e.Button != MouseButtons.Left)
        {
            return;
        }
        ListBox listBox = sender as ListBox;
        if (listBox != null)
        {
            int clickedIndex = listBox.IndexFromPoint(e.Location);
            if (clickedIndex != -1)
            {
                listBox.SelectedIndex = clickedIndex;
                ServerEntry2 currentServerView = listBox.Items[clickedIndex] as ServerEntry2;
                if (currentServerView != null)
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        this.listBoxUnderMouse = listBox;
                        var favors = AppSettings.GetInstance().GetAllowList();
                        // A name already in the allow list gets the other text and the
                        // not-favourite image, so the item offers removal; any other name offers
                        // adding.
                        favoriteMenuItem.Text = (favors != null && favors.Contains(currentServerView.GetName())) ?
                                   TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957500)) : TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957440));
                        favoriteMenuItem.Image = (Image)((favors != null && favors.Contains(currentServerView.GetName())) ?
                                   AppResources.NotFavoriteImage() : AppResources.FavoriteImage());
                        // Shown at the cursor's screen position rather than relative to the box.
                        contextMenu.Show(System.Windows.Forms.Cursor.Position);
                        contextMenu.Visible = true;
                    }
                    else if (e.Button == MouseButtons.Left)
                    {
                        // When GetCurrent().IsPickRefused refuses the entry, the click is consumed
                        // here and nothing is saved or closed.
                        if (MainForm.GetCurrent()?.IsPickRefused(currentServerView) ?? false)
                        {
                            return;
                        }
                        AppSettings.GetInstance().SetSlotServer(page, currentServerView);
                        AppSettings.GetInstance().SaveStore();
                        mainForm?.ShowSlotServer(page);
                        this.Close();
                    }
                }
            }
            else
            {
                contextMenu.Visible = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds one box from a fresh AppSettings read using the group rule for its Tag. It
    /// re-applies ping durations, blocked and favor to each entry and reselects the current server
    /// if present. Any exception is swallowed and leaves the box as it was.
    /// </summary>
    private void ReloadListBox(ListBox lb)
    {
        if (lb?.Tag == null)
        {
            return;
        }
        try
        {
            var Ponglist = AppSettings.GetInstance().GetNameCounts();
            var data = AppSettings.GetInstance().GetSlotServers(page);
            VpnAccount loggedInUser = AppSettings.GetInstance().GetAccount();
            var userPackageSet = AppSettings.GetInstance().GetAccountStatus(loggedInUser);
            var favors = AppSettings.GetInstance().GetAllowList() ?? new System.Collections.Generic.List<string>();
            string target = lb.Tag.ToString().Trim().ToLower();
            System.Collections.Generic.List<ServerEntry2> filtered;
            if (target == StringDecoder2.ResolveString(1901958158))
            {
                filtered = data.Where(s => s.mNote != null && s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else if (target == StringDecoder2.ResolveString(1901958386))
            {
                filtered = data.Where(s => s.mNote != null && s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else
            {
                filtered = data.Where(s => s.mCountry != null && s.mCountry.Trim().ToLower() == target && (s.mNote == null || (!s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase) && !s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase)))).ToList();
            }
            foreach (ServerEntry2 server in filtered)
            {
                if (!string.IsNullOrEmpty(server.gateway_ip) && Ponglist?.TryGetValue(server.gateway_ip, out int dur) == true)
                {
                    server.duration = dur;
                }
                // Only page 0 blocks. Example: mPack 3 with an account status of 2 is blocked and
                // drawn gray; on other pages every entry is unblocked.
                server.blocked = page == 0 && server.mPack > userPackageSet;
                server.favor = favors.Contains(server.GetName()) ? 1 : 0;
            }
            lb.BeginUpdate();
            lb.Items.Clear();
            lb.Items.AddRange(filtered.ToArray());
            var currentServer = AppSettings.GetInstance().GetSlotServer(page);
            if (currentServer != null)
            {
                int found = filtered.FindIndex(s => s.GetName() == currentServer.GetName());
                if (found >= 0)
                {
                    lb.SelectedIndex = found;
                    // TopIndex also scrolls the box itself to the found row.
                    lb.TopIndex = found;
                }
            }
            lb.EndUpdate();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-reads the slot list into servers. On page 1 it appends the current account's named
    /// entries whose address and port pair is not already present. It then sets duration, blocked
    /// and favor on each entry and refills the boxes. Calls from a non-UI thread are marshalled
    /// with BeginInvoke. Errors for a single entry are swallowed so the other entries are still
    /// processed.
    /// </summary>
    private void LoadServers()
    {
        try
        {
            var Ponglist = AppSettings.GetInstance().GetNameCounts();
            servers = AppSettings.GetInstance().GetSlotServers(page);
            if (page == 1)
            {
                string accountUser = AppSettings.GetInstance().GetAccount()?.username ?? string.Empty;
                var privateConfigStore = AppSettings.GetInstance().GetNamedServers(accountUser);
                if (privateConfigStore != null && privateConfigStore.Count > 0)
                {
                    foreach (ServerEntry2 privateServer in privateConfigStore)
                    {
                        // Duplicates are matched on address and port together. Example: an entry
                        // with the same address but a different port is still added.
                        if (!servers.Any(srv => srv.mAddress == privateServer.mAddress && srv.port == privateServer.port))
                        {
                            servers.Add(privateServer);
                        }
                    }
                }
            }
            if (servers.Count > 0)
            {
                VpnAccount currentAccount = AppSettings.GetInstance().GetAccount();
                int allowedPackage = AppSettings.GetInstance().GetAccountStatus(currentAccount);
                var favorsList = AppSettings.GetInstance().GetAllowList();
                foreach (var alg in servers)
                {
                    try
                    {
                        var curServer = alg;
                        if (curServer != null && curServer.gateway_ip != null && curServer.gateway_ip.Length > 0 && Ponglist != null && Ponglist.ContainsKey(curServer.gateway_ip))
                        {
                            curServer.duration = Ponglist[curServer.gateway_ip];
                        }
                        // Page 0 blocks entries whose mPack exceeds the account status value;
                        // every other page clears blocked.
                        curServer.blocked = page == 0 ? (curServer.mPack > allowedPackage) : false;
                        curServer.favor = (favorsList != null && favorsList.Contains(curServer.GetName())) ? 1 : 0;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // True when this runs from the LoadPrivateServers fetch callback on another thread.
            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new OpenVPNUtils.UtilsHelper.Action<System.Collections.Generic.List<ServerEntry2>>(this.FillListBoxes), new object[] { this.servers });
                }
                catch (System.ObjectDisposedException)
                {
                }
                catch (System.Exception)
                {
                }
            }
            else
            {
                this.FillListBoxes(this.servers);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Page 1 only. It asks ProgramHelpers.FetchServers for the account's private profiles,
    /// converts each to an entry with a name prefix, is_private set and the member note, so
    /// IsInGroup puts them in the member group. Earlier private or member entries are replaced and
    /// the new list is stored per account. An empty or null result clears them. LoadServers then
    /// refills the boxes.
    /// </summary>
    private void LoadPrivateServers()
    {
        VpnAccount currentAccount = AppSettings.GetInstance().GetAccount();
        string accountUser = currentAccount?.username ?? string.Empty;
        if (this.page == 1)
        {
            ProgramHelpers.FetchServers(accountUser, delegate (System.Collections.Generic.List<ServerProfile2> serverBlobList)
            {
                if (serverBlobList != null && serverBlobList.Count > 0)
                {
                    List<ServerEntry2> privateList = serverBlobList.Select(s =>
                    {
                        ServerEntry2 bq = s.ToServerEntry();
                        bq.mName = StringDecoder2.ResolveString(1901958371) + bq.mName;
                        bq.is_private = true;
                        bq.mNote = StringDecoder2.ResolveString(1901958359);
                        return bq;
                    }).ToList();
                    this.servers?.RemoveAll(added => added.is_private || added.mNote == StringDecoder2.ResolveString(1901958359));
                    this.servers?.AddRange(privateList);
                    AppSettings.GetInstance().SetNamedServers(privateList, accountUser);
                }
                else
                {
                    this.servers?.RemoveAll(s => s.is_private || s.mNote == StringDecoder2.ResolveString(1901958359));
                    AppSettings.GetInstance().SetNamedServers(new System.Collections.Generic.List<ServerEntry2>(), accountUser);
                }
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new System.Action(delegate ()
                    {
                        this.LoadServers();
                    }));
                }
                else
                {
                    this.LoadServers();
                }
            });
        }
    }

    /// <summary>
    /// Refills every existing box from the given list by the group rule for its Tag. It creates no
    /// groups. An empty or null list returns before any box is touched. When Ping is the saved
    /// mode, the ping sort is re-applied afterwards.
    /// </summary>
    private void FillListBoxes(System.Collections.Generic.List<ServerEntry2> receivedData)
    {
        try
        {
            if (receivedData == null || receivedData.Count == 0)
            {
                return;
            }
            foreach (ListBox matchedBox in this.serverListBoxes)
            {
                matchedBox.BeginUpdate();
                try
                {
                    matchedBox.Items.Clear();
                    // Boxes are matched to servers by the group rules of BuildGroups, with the Tag
                    // trimmed and lower-cased.
                    var filteredList = receivedData.Where((s => matchedBox.Tag != null && IsInGroup(s, matchedBox.Tag.ToString().Trim().ToLower()))).ToArray();
                    matchedBox.Items.AddRange(filteredList);
                }
                finally
                {
                    matchedBox.EndUpdate();
                }
            }
            if (this.sortMode == SortMode.Ping)
            {
                this.ApplySavedSort();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Draws one 25 px row. The background is light gray when selected. The flag is 18×16 at x+13,
    /// and the name starts at x+40, cut to 35 characters plus "...". The star sits 90 px from the
    /// right and the ping text 75 px from the right. Blocked rows draw their name gray, and
    /// selection overrides with selectedBrush.
    /// </summary>
    private void ServerList_DrawItem(object sender, DrawItemEventArgs e)
    {
        if (e.Index < 0)
        {
            return;
        }
        ListBox lb = sender as ListBox;
        if (lb == null)
        {
            return;
        }
        ServerEntry2 model = lb.Items[e.Index] as ServerEntry2;
        if (model == null)
        {
            return;
        }
        bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using (var bgBrush = new System.Drawing.SolidBrush(selected ? System.Drawing.Color.LightGray : e.BackColor))
        {
            e.Graphics.FillRectangle(bgBrush, e.Bounds);
        }
        int flagX = e.Bounds.Left;
        int flagY = e.Bounds.Top;
        int textY = flagY + 2;
        if (!string.IsNullOrEmpty(model.mCountry))
        {
            string ctr = model.mCountry.ToLower();
            // The first miss for a country loads the resource and caches the result, null
            // included, so later rows skip the lookup.
            if (!flagCache.TryGetValue(ctr, out Image flag))
            {
                flag = AppResources.GetResourceManager().GetObject("manufacture_" + ctr) as Image;
                flagCache[ctr] = flag;
            }
            if (flag != null)
            {
                e.Graphics.DrawImage(flag, flagX + 13, flagY + 3, 18, 16);
            }
        }
        string serverName = model.mName.Length > 35 ? model.mName.Substring(0, 35) + "..." : model.mName;
        System.Drawing.Brush textColor = model.blocked ? blockedBrush : normalBrush;
        if (selected)
        {
            textColor = selectedBrush;
        }
        e.Graphics.DrawString(serverName, e.Font, textColor, flagX + 40, textY);
        System.Drawing.Image star = model.favor > 0 ? favoriteImage : notFavoriteImage;
        e.Graphics.DrawImage(star, e.Bounds.Right - 90, flagY + 3, 16, 16);
        // Zero means never measured, so no ping text is drawn.
        if (model.duration != 0)
        {
            int pingX = e.Bounds.Right - 75;
            string durText;
            System.Drawing.Brush durColor;
            // Minus one is the value StartPingCheck stores when all three attempts fail; it is
            // drawn in red with the fixed text from the byte table.
            if (model.duration == -1)
            {
                durText = System.Text.Encoding.UTF8.GetString(new byte[] { 68, 79, 87, 78 });
                durColor = redBrush;
            }
            else if (model.duration < 150)
            {
                durText = model.duration + System.Text.Encoding.UTF8.GetString(new byte[] { 109, 115 });
                durColor = greenBrush;
            }
            else if (model.duration < 200)
            {
                durText = model.duration + System.Text.Encoding.UTF8.GetString(new byte[] { 109, 115 });
                durColor = orangeBrush;
            }
            else
            {
                durText = model.duration + System.Text.Encoding.UTF8.GetString(new byte[] { 109, 115 });
                durColor = redBrush;
            }
            e.Graphics.DrawString(durText, e.Font, durColor, pingX, textY);
        }
        SolidBrush encColor;
        string encType;
        // Encryption text is drawn only when MainForm.GetCurrent() exists and TryGetEncryptionLabel
        // returns true. It is placed 145 px from the right edge.
        if (MainForm.GetCurrent() != null && MainForm.GetCurrent().TryGetEncryptionLabel(model, out encColor, out encType))
        {
            e.Graphics.DrawString(encType, e.Font, encColor, e.Bounds.Right - 145, textY);
        }
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Runs at construction. If a run has been recorded, a new one starts only after more than 3600
    /// seconds; example: last 1000, now 4700 gives 3700, so it starts. If none has been recorded,
    /// it starts unless one is already in progress.
    /// </summary>
    private void CheckPingIfExpired()
    {
        var InitConfig = AppSettings.GetInstance();
        double now = NtpClock.GetUptime().TotalSeconds;
        double last = InitConfig.GetLatency();

        if (last > double.MinValue)
        {
            if (now - last > 3600)
            {
                StartPingCheck();
            }
        }
        else
        {
            if (InitConfig.proxyEnabled)
                return;
            StartPingCheck();
        }
    }

    /// <summary>
    /// Sets proxyEnabled before the thread starts, so a second call that arrives first returns at
    /// once. The thread pings each distinct gateway of the region and relay entries and stores the
    /// times by gateway through SetNameCounts. Failures clear the flag without recording a time, so
    /// the next check retries. The open boxes are not redrawn by the thread; new times reach them
    /// when LoadServers, ReloadListBox or SortByPing next reads GetNameCounts.
    /// </summary>
    private void StartPingCheck()
    {
        AppSettings InitConfig = AppSettings.GetInstance();
        if (InitConfig.proxyEnabled)
            return;
        InitConfig.proxyEnabled = true;
        this.pingThread = new System.Threading.Thread(delegate ()
        {
            try
            {
                ProgramHelpers.ApplyCulture();
                var Ponglist = InitConfig.GetNameCounts();
                // Starts from the stored times, so gateways not pinged in this run keep their
                // previous values.
                var Pongdict = Ponglist != null ? new System.Collections.Concurrent.ConcurrentDictionary<string, int>(Ponglist) : new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
                var files = InitConfig.GetRegionServers();

                if (files == null)
                {
                    files = new System.Collections.Generic.List<ServerEntry2>();
                }

                System.Collections.Generic.List<ServerEntry2> relayServers = InitConfig.GetRelayServers() ?? new System.Collections.Generic.List<ServerEntry2>();

                // Null entries and empty gateways are dropped, and entries sharing a gateway are
                // grouped, so each address is pinged once and the result is written to all of
                // them.
                var jobs = files.Concat(relayServers)
                                .Where(alg => alg != null && !string.IsNullOrEmpty(alg.gateway_ip))
                                .ToList()
                                .GroupBy(alg => alg.gateway_ip)
                                .ToList();

                var po = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 20 };

                // Batches of 150 addresses, up to 20 pinged at once, with a 1 second pause between
                // batches but not after the last. Example: 320 addresses run as 150, 150 and 20
                // with two pauses.
                for (int batchStart = 0; batchStart < jobs.Count; batchStart += 150)
                {
                    // autoStartEnabled stops the run before the next batch and makes the remaining
                    // items of the current batch return at once. Their entries keep their old
                    // times, and the results gathered so far are still stored.
                    if (InitConfig.autoStartEnabled)
                    {
                        break;
                    }

                    var currentBatch = jobs.Skip(batchStart).Take(150).ToList();
                    System.Threading.Tasks.Parallel.ForEach(currentBatch, po, e =>
                    {
                        if (InitConfig.autoStartEnabled)
                            return;
                        int foundDur = -1;
                        // Up to three attempts, each with a 1000 ms timeout and an 8-byte payload.
                        // The first success gives the round-trip time, and exceptions count as a
                        // failed attempt.
                        for (int t = 1; t <= 3; t++)
                        {
                            try
                            {
                                using (System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping())
                                {
                                    byte[] buffer = new byte[8];
                                    var reply = p.Send(e.Key, 1000, buffer);
                                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                                    {
                                        foundDur = (int)reply.RoundtripTime;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (var server in e)
                        {
                            server.duration = foundDur;
                        }
                        // The concurrent dictionary allows writes from the parallel tasks without
                        // extra locking.
                        Pongdict[e.Key] = foundDur;
                    });

                    if (batchStart + 150 < jobs.Count)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                lock (pingLock)
                {
                    // A plain copy of the concurrent dictionary is stored.
                    InitConfig.SetNameCounts(new System.Collections.Generic.Dictionary<string, int>(Pongdict));
                }
                InitConfig.proxyEnabled = false;
                double now = NtpClock.GetUptime().TotalSeconds;
                // The finish time in uptime seconds drives both the 300 second menu cooldown and
                // the 3600 second expiry check.
                InitConfig.SetLatency(now);
            }
            catch (Exception)
            {
                InitConfig.proxyEnabled = false;
            }
        });
        this.pingThread.Start();
    }

    /// <summary>
    /// Closes the popup as soon as it loses activation.
    /// </summary>
    private void Form_Deactivate(object sender, EventArgs args)
    {
        CloseWindow();
    }

    /// <summary>
    /// Refills every group panel from servers. While text is present, a group keeps only entries
    /// whose lower-case name contains the trimmed, lower-cased text. Such groups are expanded and
    /// resized, groups with no match are hidden, and the panel scrolls to the top. Clearing the
    /// text restores each group, hides every box except the current server's group, and selects and
    /// scrolls to that server.
    /// </summary>
    private void Search_TextChanged(object sender, EventArgs args)
    {
        string criteria = searchTextBox.Text.Trim().ToLower();
        bool isSearching = !string.IsNullOrEmpty(criteria);
        ServerEntry2 currentServer = AppSettings.GetInstance().GetSlotServer(page);
        serverPanel.SuspendLayout();
        foreach (object control in serverPanel.Controls)
        {
            System.Windows.Forms.Panel panel = control as System.Windows.Forms.Panel;
            if (panel == null)
            {
                continue;
            }
            // Panels without both a header button and a box are skipped.
            Button groupButton = panel.Controls.OfType<Button>().FirstOrDefault();
            ListBox groupListBox = panel.Controls.OfType<ListBox>().FirstOrDefault();
            if (groupButton == null || groupListBox == null)
            {
                continue;
            }
            string tagKey = groupListBox.Tag?.ToString().ToLower();
            // Matching is a lower-case substring test on mName, within the group rules of
            // BuildGroups.
            List<ServerEntry2> matches = servers.Where(s => IsInGroup(s, tagKey)
                && s.mName != null && s.mName.ToLower().Contains(criteria)).ToList();

            groupListBox.BeginUpdate();
            groupListBox.Items.Clear();
            if (isSearching)
            {
                groupListBox.Items.AddRange(matches.ToArray());
                int itemHeight = groupListBox.ItemHeight > 0 ? groupListBox.ItemHeight : 25;
                groupListBox.Height = groupListBox.Items.Count * itemHeight;
                groupListBox.Visible = matches.Count > 0;
                panel.Visible = matches.Count > 0;
            }
            else
            {
                List<ServerEntry2> groupServers = servers.Where(s => IsInGroup(s, tagKey)).ToList();
                groupListBox.Items.AddRange(groupServers.ToArray());
                if (currentServer != null)
                {
                    // A current note equal to this fixed string maps to the favourite key;
                    // otherwise the current country, trimmed and lower-cased, picks the group.
                    string currentKey = currentServer.mNote?.Trim().ToLower() == StringDecoder2.ResolveString(1901960152)
                        ? StringDecoder2.ResolveString(1901958158)
                        : currentServer.mCountry?.Trim().ToLower();
                    if (tagKey == currentKey)
                    {
                        groupListBox.Visible = true;
                        for (int i = 0; i < groupListBox.Items.Count; i++)
                        {
                            var item = groupListBox.Items[i] as ServerEntry2;
                            if (item != null && item.GetName() == currentServer.GetName())
                            {
                                groupListBox.SelectedIndex = i;
                                int itemHeight = groupListBox.ItemHeight > 0 ? groupListBox.ItemHeight : 25;
                                groupListBox.Height = groupListBox.Items.Count * itemHeight;
                                // The row's y inside the scrolled content is the panel top plus
                                // the box top plus the row index times the row height. Example:
                                // 300 + 38 + 4 × 25 = 438, so the scroll is 408.
                                int itemY = panel.Top + groupListBox.Top + i * groupListBox.ItemHeight;
                                serverPanel.VerticalScroll.Value = Math.Min(Math.Max(0, itemY - 30), serverPanel.VerticalScroll.Maximum);
                                break;
                            }
                        }
                    }
                    else
                    {
                        groupListBox.Visible = false;
                    }
                }
                else
                {
                    groupListBox.Visible = false;
                }
                panel.Visible = true;
            }
            groupListBox.EndUpdate();
        }
        serverPanel.ResumeLayout(true);
        serverPanel.PerformLayout();
        serverPanel.Invalidate();
        if (isSearching)
        {
            // Search results start from the top of the list.
            serverPanel.VerticalScroll.Value = 0;
        }
    }

    /// <summary>
    /// The group rules of BuildGroups: the favourite and member boxes hold the entries with their
    /// note, a country box the other entries of its country.
    /// </summary>
    private static bool IsInGroup(ServerEntry2 s, string tagKey)
    {
        // The favourite and member notes take precedence: an entry with either note matches only
        // that group and never its country box.
        bool favourite = s.mNote != null && s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958350), StringComparison.OrdinalIgnoreCase);
        bool member = s.mNote != null && s.mNote.Trim().Equals(StringDecoder2.ResolveString(1901958359), StringComparison.OrdinalIgnoreCase);
        if (string.Equals(tagKey, StringDecoder2.ResolveString(1901958158), StringComparison.OrdinalIgnoreCase))
        {
            return favourite;
        }
        if (string.Equals(tagKey, StringDecoder2.ResolveString(1901958386), StringComparison.OrdinalIgnoreCase))
        {
            return member;
        }
        // The country is trimmed and lower-cased before the comparison, so tagKey must already be
        // lower case. Example: mCountry " US " matches the tag "us".
        return s.mCountry != null && s.mCountry.Trim().ToLower() == tagKey && !favourite && !member;
    }

    private void CloseWindow()
    {
        this.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out the search box across the top and the scrolling group panel from y 54 (770×703).
    /// The blue separator and hint label sit at the bottom, and the window is borderless.
    /// Search_TextChanged and Form_Deactivate are wired here.
    /// </summary>
    private void InitializeComponent()
    {
        this.hintLabel = new System.Windows.Forms.Label();
        this.searchTextBox = new PlaceholderTextBox();
        this.serverPanel = new System.Windows.Forms.FlowLayoutPanel();
        this.SuspendLayout();
        // 
        // separatorPanel
        // 
        this.separatorPanel = new System.Windows.Forms.Panel();
        this.separatorPanel.BackColor = System.Drawing.Color.Blue;
        this.separatorPanel.Location = new System.Drawing.Point(13, 755);
        this.separatorPanel.Name = StringDecoder2.ResolveString(1901960161);
        this.separatorPanel.Size = new System.Drawing.Size(728, 2);
        this.separatorPanel.TabIndex = 0;
        // 
        // hintLabel
        // 
        this.hintLabel.Font = new System.Drawing.Font(StringDecoder2.ResolveString(1901973582), 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.hintLabel.AutoSize = true;
        this.hintLabel.Location = new System.Drawing.Point(13, 763);
        this.hintLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        this.hintLabel.Name = StringDecoder2.ResolveString(1901960181);
        this.hintLabel.Size = new System.Drawing.Size(340, 25);
        this.hintLabel.TabIndex = 1;
        this.hintLabel.Text = StringDecoder2.ResolveString(1901959966);
        this.Controls.Add(this.separatorPanel);
        this.Controls.Add(this.hintLabel);
        // 
        // searchTextBox
        // 
        this.searchTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.searchTextBox.Font = new System.Drawing.Font(StringDecoder2.ResolveString(1901973582), 11F);
        this.searchTextBox.Location = new System.Drawing.Point(0, 0);
        this.searchTextBox.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
        this.searchTextBox.Name = StringDecoder2.ResolveString(1901958684);
        this.searchTextBox.Size = new System.Drawing.Size(768, 40);
        this.searchTextBox.TabIndex = 2;
        this.searchTextBox.SetPlaceholderColor(Color.Gray);
        this.searchTextBox.SetPlaceholderText("Địa Chỉ Server [...]");
        this.searchTextBox.TextChanged += new System.EventHandler(this.Search_TextChanged);
        // 
        // serverPanel
        // 
        this.serverPanel.AutoScroll = true;
        this.serverPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
        this.serverPanel.Location = new System.Drawing.Point(0, 54);
        this.serverPanel.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
        this.serverPanel.Name = StringDecoder2.ResolveString(1901959320);
        this.serverPanel.Size = new System.Drawing.Size(770, 703);
        this.serverPanel.TabIndex = 4;
        this.serverPanel.WrapContents = false;
        // 
        // ServerListForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.White;
        this.ClientSize = new System.Drawing.Size(770, 797);
        this.Controls.Add(this.serverPanel);
        this.Controls.Add(this.searchTextBox);
        this.Controls.Add(this.hintLabel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = StringDecoder2.ResolveString(1901959329);
        this.Text = StringDecoder2.ResolveString(1901959329);
        this.Deactivate += new System.EventHandler(this.Form_Deactivate);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Scrolls the outer panel by the wheel delta, so the member box, which fits all its rows,
    /// passes the wheel to the panel. Example: at 200 with a delta of -120, the scroll becomes 320.
    /// </summary>
    private void MemberList_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!overrideMouseWheel)
        {
            int delta = e.Delta;
            serverPanel.AutoScrollPosition = new System.Drawing.Point(-serverPanel.AutoScrollPosition.X, -serverPanel.AutoScrollPosition.Y - delta);
        }
    }

    /// <summary>
    /// Same panel scrolling as MemberList_MouseWheel, used by the country boxes.
    /// </summary>
    private void CountryList_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!overrideMouseWheel)
        {
            int delta = e.Delta;
            serverPanel.AutoScrollPosition = new System.Drawing.Point(-serverPanel.AutoScrollPosition.X, -serverPanel.AutoScrollPosition.Y - delta);
        }
    }

    /// <summary>
    /// Null entries sort before all others. Names compare with StrCmpLogicalW, so "Node 9" sorts
    /// before "Node 10".
    /// </summary>
    private sealed class NaturalNameComparer : IComparer<ServerEntry2>
    {
        public int Compare(ServerEntry2 x, ServerEntry2 y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            return StrCmpLogicalW(x.mName, y.mName);
        }
    }

    /// <summary>
    /// Win32 window-style calls that the group header clicks use to clear a box's vertical scroll
    /// bar style and refresh its frame.
    /// </summary>
    public sealed class NativeWindowMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    }
}

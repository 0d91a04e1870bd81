/*
 * Shows servers for the current category as collapsible country groups, with search, sorting,
 * favorites, per-server latency and a per-server load status. Loading or refreshing fills the
 * servers list, and RebuildRows turns it into the flat rows collection bound to the list: each
 * group header is followed by its server rows only while that group is expanded. The pings
 * dictionary and the RemoteConfig status outlive rebuilds, so each new row starts with known
 * values, and late ping or status results find their current row by name through serverRows. A
 * dispatcher timer and a cancellation source drive repeated status refreshes, and they are only
 * started when CredentialCheck reports credentials.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Views
{

    public sealed partial class ServerListView : UserControl
    {
        /// <summary>
        /// Sort keys exposed to other code; SortServers and UpdateSortLabels compare against the
        /// same resolved ids, so they must stay in step with these values.
        /// </summary>
        public static readonly string NameSortKey = StringDecoder2.ResolveString(1901970576);

        public static readonly string CountrySortKey = StringDecoder2.ResolveString(1902116282);

        public static readonly string FavoriteSortKey = StringDecoder2.ResolveString(1902109498);

        public static readonly string DefaultSortKey = StringDecoder2.ResolveString(1902109238);

        /// <summary>
        /// Category passed to ServerService and NetworkHelper; 0 is the only category whose pack-2
        /// servers are split into a separate leading group.
        /// </summary>
        private int categoryId;
        /// <summary>
        /// Set while SyncSortCombo changes the combo from code, so OnSortSelectionChanged does not
        /// treat that change as a user choice and reset the direction.
        /// </summary>
        private bool updatingSortCombo;
        private bool sortDescending;
        private ServerRow selectedRow;
        /// <summary>
        /// Row under the context menu, captured when the menu opens so the Ping and Favorite menu
        /// items act on it.
        /// </summary>
        private ServerRow contextRow;
        private DispatcherTimer statusTimer;
        /// <summary>
        /// Cancels in-flight status refreshes; replaced after cancellation because a cancelled
        /// source cannot be reused.
        /// </summary>
        private CancellationTokenSource statusCts;
        private UIElement host;
        private List<ServerEntry2> servers = new List<ServerEntry2>();
        /// <summary>
        /// Starts on the same resolved key as DefaultSortKey, so the first sort is by ping.
        /// </summary>
        private string sortKey = StringDecoder2.ResolveString(1902109238);
        private string searchText = string.Empty;
        private string selectedName = string.Empty;
        /// <summary>
        /// Last measured latency per server name, kept across rebuilds and cleared only on a manual
        /// refresh; a negative value records a failed probe.
        /// </summary>
        private readonly Dictionary<string, long> pings = new Dictionary<string, long>();
        /// <summary>
        /// Keys of groups the user has open, in the same normalized form as group keys, so the open
        /// state survives RebuildRows.
        /// </summary>
        private readonly HashSet<string> expandedGroups = new HashSet<string>();
        /// <summary>
        /// Flat list bound to the view: group headers and, under each open group, its server rows.
        /// </summary>
        private readonly ObservableCollection<ObservableBase> rows = new ObservableCollection<ObservableBase>();
        private readonly Dictionary<string, RankedRowViewModel> groupRows = new Dictionary<string, RankedRowViewModel>();
        /// <summary>
        /// Current row object per server name; ping and status results that arrive after a rebuild
        /// go through this map to reach the row now on screen. A duplicate name keeps only the last
        /// row added.
        /// </summary>
        private readonly Dictionary<string, ServerRow> serverRows = new Dictionary<string, ServerRow>();
        /// <summary>
        /// Category whose servers are already in servers; -1 means nothing is loaded yet, so the
        /// first load always fetches.
        /// </summary>
        private int loadedCategoryId = -1;
        /// <summary>
        /// Allows at most 20 latency probes at once; further PingServerAsync calls wait here.
        /// </summary>
        private readonly SemaphoreSlim pingGate = new SemaphoreSlim(20);

        public ServerListView()
        {
            InitializeComponent();
            // Binding once to the same collection means later Clear/Add/Insert calls update the
            // list without resetting ItemsSource.
            serverList.ItemsSource = rows;
            Loaded += new RoutedEventHandler(OnControlLoaded);
            Unloaded += new RoutedEventHandler(OnControlUnloaded);
        }

        /// <summary>
        /// Tinted fill brushes shared by all instances, one per source color, so each status color
        /// is built and frozen once.
        /// </summary>
        private static readonly Dictionary<Color, Brush> fillBrushCache = new Dictionary<Color, Brush>();

        private static readonly Brush orangeBrush = CreateFrozenBrush(Color.FromRgb(255, 138, 91));
        public UIElement GetHost()
        {
            return host;
        }
        /// <summary>
        /// Moves the visibility subscription from the old host to the new one, so only one host at
        /// a time can change the scroll margin.
        /// </summary>
        public void SetHost(UIElement element)
        {
            if (host == element)
            {
                return;
            }
            if (host != null)
            {
                host.IsVisibleChanged -= new DependencyPropertyChangedEventHandler(OnHostVisibleChanged);
            }
            host = element;
            if (host != null)
            {
                host.IsVisibleChanged += new DependencyPropertyChangedEventHandler(OnHostVisibleChanged);
            }
            UpdateScrollMargin();
        }
        private void OnHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateScrollMargin();
        }
        /// <summary>
        /// Leaves extra bottom space while the host element is visible: 64 units instead of 12.
        /// With no host the margin is always 12.
        /// </summary>
        private void UpdateScrollMargin()
        {
            if (scrollPanel == null)
            {
                return;
            }
            bool flag = host != null && host.IsVisible;
            scrollPanel.Margin = new Thickness(0.0, 0.0, 4.0, flag ? 64.0 : 12.0);
        }
        /// <summary>
        /// Reuses the loaded list when the category has not changed since the last load and only
        /// moves the selection; otherwise it records the default server's name and pre-opens that
        /// server's group, then loads.
        /// </summary>
        private async void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateSortLabels();
                categoryId = NetworkHelper.GetProxyMode();
                StartStatusUpdates();
                ServerEntry2 server = ServerService.GetDefaultServer(categoryId);
                string text = ((server != null) ? server.GetName() : string.Empty);
                // In the reuse path no rebuild happens, so SelectByName flips the IsSelected flags
                // on the existing rows.
                if (loadedCategoryId == categoryId && servers != null && servers.Count > 0)
                {
                    SelectByName(text);
                    ScrollToSelected();
                }
                else
                {
                    selectedName = text;
                    expandedGroups.Clear();
                    if (server != null)
                    {
                        // The group to open must match the key RebuildRows will give the default
                        // server: the reserved pack-2 key in category 0, else the trimmed
                        // lowercase country.
                        if (categoryId == 0 && server.mPack == 2)
                        {
                            expandedGroups.Add(StringDecoder2.ResolveString(1902116184));
                        }
                        else if (!string.IsNullOrWhiteSpace(server.mCountry))
                        {
                            expandedGroups.Add(server.mCountry.Trim().ToLowerInvariant());
                        }
                    }
                    await LoadServersAsync();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Captures the category before awaiting; if categoryId changes while the list loads, the
        /// result is dropped so a slow older load cannot overwrite a newer category.
        /// </summary>
        private async Task LoadServersAsync()
        {
            int stateId = categoryId;
            ShowLoadingMessage();
            // The first read runs off the UI thread; only when it yields nothing is the list
            // fetched from the network and read again.
            List<ServerEntry2> array = await Task.Run(() => ServerService.GetServers(stateId));
            if (array == null || array.Count == 0)
            {
                await ServerService.FetchListAsync(stateId);
                array = await Task.Run(() => ServerService.GetServers(stateId));
            }
            if (stateId == categoryId)
            {
                servers = array ?? new List<ServerEntry2>();
                RebuildRows();
                ScrollToSelected();
                // Marked loaded only after the rows exist, so a reload of the same category can
                // take the reuse path in OnViewLoaded.
                loadedCategoryId = stateId;
            }
        }
        /// <summary>
        /// Shows the loading text only when the list is empty, so a reload leaves the old rows
        /// visible instead of blanking them.
        /// </summary>
        private void ShowLoadingMessage()
        {
            if (serverList == null || emptyMessage == null)
            {
                return;
            }
            if (rows.Count == 0)
            {
                emptyMessage.Text = StringDecoder2.ResolveString(1902109251);
                emptyMessage.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Looks up the row by GetName, the same value that is stored in selectedName. Passing the
        /// name that is already selected does nothing; an empty name just clears the selection.
        /// </summary>
        private void SelectByName(string name)
        {
            if (name == selectedName)
            {
                return;
            }
            if (selectedRow != null)
            {
                selectedRow.IsSelected = false;
            }
            selectedName = name;
            selectedRow = null;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            foreach (ServerRow value in serverRows.Values)
            {
                if (value.Group.GetName() == name)
                {
                    value.IsSelected = true;
                    selectedRow = value;
                    break;
                }
            }
        }
        /// <summary>
        /// Rate-limited manual reload. The wait is rounded up to whole seconds and shown as at
        /// least 1: a 2.3 s wait shows 3, a 0.2 s wait shows 1.
        /// </summary>
        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            if (!RateLimiter.TryAcquireRateSlot(out TimeSpan wait))
            {
                int seconds = (int)Math.Ceiling(wait.TotalSeconds);
                EventReporter.ReportInfo(StringDecoder2.ResolveString(1902116201), StringDecoder2.ResolveString(1902109324) + ((seconds < 1) ? 1 : seconds) + StringDecoder2.ResolveString(1902109193));
                return;
            }
            refreshButton.IsEnabled = false;
            refreshButton.Content = StringDecoder2.ResolveString(1902109188);
            try
            {
                int stateId = categoryId;
                await ServerService.FetchListAsync(stateId);
                List<ServerEntry2> array = await Task.Run(() => ServerService.GetServers(stateId));
                // Unlike LoadServersAsync, the result is applied without checking that the
                // category is unchanged.
                servers = array ?? new List<ServerEntry2>();
                // Old latencies are dropped so every server shows as unmeasured again, and opened
                // groups measure it again when built.
                pings.Clear();
                loadedCategoryId = stateId;
                RebuildRows();
                ScrollToSelected();
                // Cancels any status refresh in progress and starts a forced one, so load figures
                // match the new list.
                RestartStatusUpdates();
            }
            catch
            {
            }
            finally
            {
                // Runs in finally, so the button is enabled again even when the fetch throws; the
                // error itself is discarded by the empty catch.
                refreshButton.IsEnabled = true;
                refreshButton.Content = StringDecoder2.ResolveString(1902109219);
            }
        }
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Normalized once here, so MatchesSearch only has to lowercase each entry's fields.
            searchText = (searchBox.Text ?? string.Empty).Trim().ToLowerInvariant();
            searchHint.Visibility = (string.IsNullOrEmpty(searchText) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            RebuildRows();
        }
        /// <summary>
        /// Choosing a sort from the combo always starts ascending. A combo item with no Tag falls
        /// back to the default ping sort.
        /// </summary>
        private void OnSortSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updatingSortCombo)
            {
                return;
            }
            ComboBoxItem comboBoxItem = sortCombo.SelectedItem as ComboBoxItem;
            sortKey = ((comboBoxItem != null && comboBoxItem.Tag != null) ? comboBoxItem.Tag.ToString() : StringDecoder2.ResolveString(1902109238));
            sortDescending = false;
            UpdateSortLabels();
            RebuildRows();
        }
        /// <summary>
        /// Clicking the header of the active key flips the direction; clicking another header
        /// switches to that key ascending. The combo is then synced so both controls show the same
        /// sort.
        /// </summary>
        private void OnSortHeaderClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string text = ((sender as FrameworkElement)?.Tag as string);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (sortKey == text)
            {
                sortDescending = !sortDescending;
            }
            else
            {
                sortKey = text;
                sortDescending = false;
            }
            UpdateSortLabels();
            SyncSortCombo(text);
            RebuildRows();
        }
        private void UpdateSortLabels()
        {
            UpdateSortLabel(nameSortLabel, StringDecoder2.ResolveString(1901970576), StringDecoder2.ResolveString(1902109582));
            UpdateSortLabel(countrySortLabel, StringDecoder2.ResolveString(1902116282), StringDecoder2.ResolveString(1902109585));
            UpdateSortLabel(defaultSortLabel, StringDecoder2.ResolveString(1902109238), StringDecoder2.ResolveString(1901968948));
        }
        /// <summary>
        /// The active column shows its caption with a direction suffix and the highlight brush;
        /// every other column shows the plain caption and the normal brush.
        /// </summary>
        private void UpdateSortLabel(TextBlock label, string key, string caption)
        {
            if (label == null)
            {
                return;
            }
            bool flag = sortKey == key;
            label.Text = flag ? caption + (sortDescending ? StringDecoder2.ResolveString(1902109641) : StringDecoder2.ResolveString(1902109630)) : caption;
            label.Foreground = (Brush)FindResource(flag ? StringDecoder2.ResolveString(1901871422) : StringDecoder2.ResolveString(1901871394));
        }
        /// <summary>
        /// Sets the combo from code between updatingSortCombo true and false, so the
        /// SelectionChanged it raises is ignored and sortDescending is kept. An item that is
        /// already selected is left alone, and a key with no matching item leaves the combo
        /// unchanged.
        /// </summary>
        private void SyncSortCombo(string key)
        {
            if (sortCombo == null)
            {
                return;
            }
            foreach (ComboBoxItem item in sortCombo.Items)
            {
                if (item.Tag != null && item.Tag.ToString() == key)
                {
                    if (sortCombo.SelectedItem != item)
                    {
                        updatingSortCombo = true;
                        sortCombo.SelectedItem = item;
                        updatingSortCombo = false;
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Rebuilds every row from servers. The three lookup maps are cleared with rows because
        /// they must only point at rows that are on screen, and selectedRow is reset because
        /// CreateServerRow sets it again for the row whose name matches selectedName.
        /// </summary>
        private void RebuildRows()
        {
            if (serverList == null || emptyMessage == null)
            {
                return;
            }
            rows.Clear();
            groupRows.Clear();
            serverRows.Clear();
            selectedRow = null;
            // Having no servers at all shows the loading/empty text; having servers but no search
            // matches shows a different message further down.
            if (servers == null || servers.Count == 0)
            {
                emptyMessage.Text = StringDecoder2.ResolveString(1902109251);
                emptyMessage.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            List<ServerEntry2> list = servers.Where(MatchesSearch).ToList();
            List<ServerEntry2> specialList = null;
            // In category 0, pack-2 servers are taken out of the country grouping and shown
            // together in one reserved group.
            if (categoryId == 0)
            {
                specialList = list.Where((ServerEntry2 s) => s.mPack == 2).ToList();
                list = list.Where((ServerEntry2 s) => s.mPack != 2).ToList();
            }
            // Groups by trimmed, lowercased country, so a null or blank country becomes the empty
            // key. Groups are ordered by CountryRanker rank, and equal ranks by display name; the
            // chosen sort applies only inside each group.
            var groups = list
                .GroupBy((ServerEntry2 s) => (s.mCountry ?? string.Empty).Trim().ToLowerInvariant())
                .Select(g => new { Country = g.Key, List = SortServers(g.ToList()) })
                .OrderBy(g => CountryRanker.GetRank(g.Country))
                .ThenBy(g => CountryNames.GetDisplayName(g.Country), StringComparer.CurrentCulture)
                .ToList();
            // Added before the country groups, so the reserved group is always listed first when
            // it has entries.
            if (specialList != null && specialList.Count > 0)
            {
                AddGroup(StringDecoder2.ResolveString(1902116184), SortServers(specialList));
            }
            foreach (var item in groups)
            {
                AddGroup(item.Country, item.List);
            }
            if (rows.Count == 0)
            {
                emptyMessage.Text = StringDecoder2.ResolveString(1902109636);
                emptyMessage.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                emptyMessage.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Adds one header row and builds rows for all entries. The entry rows are added to rows
        /// only when the key is in expandedGroups; otherwise they stay in group.Entries for
        /// ToggleGroup. On the header, IsSelected means the group is open.
        /// </summary>
        private void AddGroup(string key, List<ServerEntry2> entries)
        {
            RankedRowViewModel group = new RankedRowViewModel
            {
                Key = key,
                Name = GetGroupName(key),
                CountText = entries.Count + StringDecoder2.ResolveString(1902109443),
                IsSelected = expandedGroups.Contains(key)
            };
            // The reserved group mixes countries, so its header uses the first non-empty country
            // among its sorted entries; a country group uses its own key.
            GetFlagInfo((key == StringDecoder2.ResolveString(1902116184)) ? FirstCountry(entries) : key, out ImageSource flag, out string flagBadge, out System.Windows.Visibility flagBadgeVisibility);
            group.Flag = flag;
            group.FlagBadge = flagBadge;
            group.FlagBadgeVisibility = flagBadgeVisibility;
            // Starts at the brush for -1, then UpdateBest gets every latency already in pings, so
            // a rebuilt group shows its best known latency at once.
            group.BestBrush = GetPingBrush(-1L);
            group.Chevron = (group.IsSelected ? StringDecoder2.ResolveString(1902109460) : StringDecoder2.ResolveString(1902116063));
            group.ColsVisibility = (group.IsSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            // Rows show their own flag only in the reserved group; in country groups the header
            // flag already covers them.
            bool showFlags = key == StringDecoder2.ResolveString(1902116184);
            List<ServerRow> list = new List<ServerRow>(entries.Count);
            foreach (ServerEntry2 entry in entries)
            {
                ServerRow row = CreateServerRow(entry, group, showFlags);
                list.Add(row);
                serverRows[entry.mName] = row;
                if (pings.TryGetValue(entry.mName, out long value))
                {
                    group.UpdateBest(value, GetPingBrush);
                }
            }
            group.Entries = list;
            groupRows[key] = group;
            rows.Add(group);
            if (group.IsSelected)
            {
                foreach (ServerRow item in list)
                {
                    rows.Add(item);
                }
                // Only open groups are probed, and PingGroup skips names that already have a
                // result.
                PingGroup(group);
            }
        }
        /// <summary>
        /// Deferred to Loaded priority, after the list has laid out the new rows, since scrolling
        /// to an item the list has not yet laid out may not work. The row is checked again when the
        /// callback runs because rows may have been rebuilt in the meantime.
        /// </summary>
        private void ScrollToSelected()
        {
            ServerRow row = selectedRow;
            if (row == null || serverList == null || !rows.Contains(row))
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (serverList != null && rows.Contains(row))
                {
                    serverList.ScrollIntoView(row);
                }
            }), DispatcherPriority.Loaded);
        }
        private void OnScrollTopClick(object sender, MouseButtonEventArgs e)
        {
            if (serverList != null && rows.Count != 0)
            {
                serverList.ScrollIntoView(rows[0]);
            }
        }
        private void OnScrollBottomClick(object sender, MouseButtonEventArgs e)
        {
            if (serverList != null && rows.Count != 0)
            {
                serverList.ScrollIntoView(rows[rows.Count - 1]);
            }
        }
        /// <summary>
        /// Builds one row from the entry and the cached ping and status data. Group holds the
        /// server entry and Details holds the header row, so ping results can update the group's
        /// best value.
        /// </summary>
        private ServerRow CreateServerRow(ServerEntry2 entry, RankedRowViewModel group, bool showFlag)
        {
            ServerRow row = new ServerRow
            {
                Group = entry,
                Details = group,
                Name = entry.mName
            };
            if (showFlag)
            {
                GetFlagInfo((entry.mCountry ?? string.Empty).Trim().ToLowerInvariant(), out ImageSource flag, out string flagBadge, out System.Windows.Visibility flagBadgeVisibility);
                row.Flag = flag;
                row.FlagBadge = flagBadge;
                row.FlagBadgeVisibility = flagBadgeVisibility;
                row.FlagAreaVisibility = System.Windows.Visibility.Visible;
            }
            else
            {
                row.FlagAreaVisibility = System.Windows.Visibility.Collapsed;
                row.FlagBadgeVisibility = System.Windows.Visibility.Collapsed;
            }
            bool hasPing = pings.TryGetValue(entry.mName, out long ping);
            // Three cases: never measured, a failed probe (negative value), or the value with its
            // unit suffix, e.g. 42 shows 42 followed by that suffix.
            row.PingText = (!hasPing) ? StringDecoder2.ResolveString(1901872661) : ((ping < 0) ? StringDecoder2.ResolveString(1901878489) : (ping + StringDecoder2.ResolveString(1901983729)));
            row.PingBrush = (hasPing ? GetPingBrush(ping) : ResourceBrush(StringDecoder2.ResolveString(1901871394)));
            try
            {
                // A server with a status entry shows it with its color; without one, the text
                // depends on whether credentials exist, and the row is left untinted.
                if (RemoteConfig.TryFindEntry(entry.mName, entry.mAddress, out ServerSettings result) && result != null)
                {
                    SetLoadStatus(row, result.Placeholder);
                }
                else
                {
                    row.LoadText = (CredentialCheck.HasCredentials() ? StringDecoder2.ResolveString(1901872661) : string.Empty);
                    row.LoadBrush = ResourceBrush(StringDecoder2.ResolveString(1901871394));
                    row.LoadFill = Brushes.Transparent;
                }
            }
            catch
            {
                row.LoadText = string.Empty;
                row.LoadFill = Brushes.Transparent;
            }
            row.StarGlyph = ((entry.favor == 1) ? StringDecoder2.ResolveString(1902109475) : StringDecoder2.ResolveString(1902116295));
            row.StarBrush = ((entry.favor == 1) ? ResourceBrush(StringDecoder2.ResolveString(1901878477)) : ResourceBrush(StringDecoder2.ResolveString(1901871394)));
            // Restores the selection flag after a rebuild; the matching row becomes selectedRow
            // again.
            row.IsSelected = entry.GetName() == selectedName;
            if (row.IsSelected)
            {
                selectedRow = row;
            }
            return row;
        }
        /// <summary>
        /// Returns true when the search text is in the name, in the country display name or in the
        /// raw country code; an empty search matches every entry.
        /// </summary>
        private bool MatchesSearch(ServerEntry2 entry)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }
            string text = (entry.mName ?? string.Empty).ToLowerInvariant();
            string text2 = CountryNames.GetDisplayName(entry.mCountry).ToLowerInvariant();
            string text3 = (entry.mCountry ?? string.Empty).ToLowerInvariant();
            if (!text.Contains(searchText) && !text2.Contains(searchText))
            {
                return text3.Contains(searchText);
            }
            return true;
        }
        /// <summary>
        /// Returns a new ordered list. Name sort uses culture-aware comparison in either direction.
        /// Favorite sort always puts favorites first, then orders by ping, and ignores
        /// sortDescending. The key equal to CountrySortKey orders by GetLoadRank, ties broken by
        /// name. Any other key orders by ping.
        /// </summary>
        private List<ServerEntry2> SortServers(List<ServerEntry2> list)
        {
            if (sortKey == StringDecoder2.ResolveString(1901970576))
            {
                return (sortDescending ? list.OrderByDescending((ServerEntry2 s) => s.mName, StringComparer.CurrentCulture) : list.OrderBy((ServerEntry2 s) => s.mName, StringComparer.CurrentCulture)).ToList();
            }
            if (sortKey == StringDecoder2.ResolveString(1902109498))
            {
                return list.OrderByDescending((ServerEntry2 s) => s.favor).ThenBy(GetPingSortKey).ToList();
            }
            if (sortKey == StringDecoder2.ResolveString(1902116282))
            {
                return (sortDescending ? list.OrderByDescending(GetLoadRank) : list.OrderBy(GetLoadRank)).ThenBy((ServerEntry2 s) => s.mName, StringComparer.CurrentCulture).ToList();
            }
            return (sortDescending ? list.OrderByDescending(GetPingSortKey) : list.OrderBy(GetPingSortKey)).ToList();
        }
        /// <summary>
        /// Ranks the five recognized status strings 0 to 4 in a fixed order; a missing entry or any
        /// other text ranks 5, so ascending order puts unknown statuses last.
        /// </summary>
        private int GetLoadRank(ServerEntry2 entry)
        {
            if (RemoteConfig.TryFindEntry(entry.mName, entry.mAddress, out ServerSettings result) && result != null)
            {
                string status = (result.Placeholder ?? string.Empty).Trim();
                if (status == StringDecoder2.ResolveString(1901872925))
                {
                    return 0;
                }
                if (status == StringDecoder2.ResolveString(1902109488))
                {
                    return 1;
                }
                if (status == StringDecoder2.ResolveString(1902109511))
                {
                    return 2;
                }
                if (status == StringDecoder2.ResolveString(1902109533))
                {
                    return 3;
                }
                if (status == StringDecoder2.ResolveString(1902109536))
                {
                    return 4;
                }
            }
            return 5;
        }
        /// <summary>
        /// Ascending order puts measured servers first, then unmeasured ones (88888), then failed
        /// probes (99999); for pings of 40, none and -1 the keys are 40, 88888 and 99999. A real
        /// latency of 88888 or more would mix with these two values.
        /// </summary>
        private long GetPingSortKey(ServerEntry2 entry)
        {
            if (pings.TryGetValue(entry.mName, out var value))
            {
                if (value < 0)
                {
                    return 99999L;
                }
                return value;
            }
            return 88888L;
        }
        /// <summary>
        /// The reserved group gets a fixed name; every other key, including the empty one, is
        /// turned into a display name by CountryNames.
        /// </summary>
        private string GetGroupName(string key)
        {
            if (!(key == StringDecoder2.ResolveString(1902116184)))
            {
                return CountryNames.GetDisplayName(key);
            }
            return StringDecoder2.ResolveString(1901958350);
        }
        /// <summary>
        /// Used for the reserved group's flag; returns empty when no entry has a country, and
        /// GetFlagInfo then gets the empty key.
        /// </summary>
        private static string FirstCountry(List<ServerEntry2> entries)
        {
            if (entries != null)
            {
                foreach (ServerEntry2 item in entries)
                {
                    string text = (item.mCountry ?? string.Empty).Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// The text badge is shown only when no flag image exists for the country, so exactly one
        /// of the two is visible.
        /// </summary>
        private void GetFlagInfo(string country, out ImageSource flag, out string badge, out System.Windows.Visibility badgeVisibility)
        {
            flag = CountryFlags.GetFlag(country);
            badge = CountryNames.GetBadge(country);
            badgeVisibility = ((flag == null) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }
        /// <summary>
        /// Opening inserts the group's rows directly after its header; closing removes the same
        /// number of rows from the position after the header. This depends on an open group's rows
        /// always sitting right after its header, as AddGroup and this method place them.
        /// </summary>
        private void ToggleGroup(RankedRowViewModel group)
        {
            int index = rows.IndexOf(group);
            if (index < 0)
            {
                return;
            }
            group.IsSelected = !group.IsSelected;
            if (group.IsSelected)
            {
                expandedGroups.Add(group.Key);
                group.Chevron = StringDecoder2.ResolveString(1902109460);
                group.ColsVisibility = System.Windows.Visibility.Visible;
                for (int i = 0; i < group.Entries.Count; i++)
                {
                    rows.Insert(index + 1 + i, group.Entries[i]);
                }
                PingGroup(group);
            }
            else
            {
                expandedGroups.Remove(group.Key);
                group.Chevron = StringDecoder2.ResolveString(1902116063);
                group.ColsVisibility = System.Windows.Visibility.Collapsed;
                for (int i = 0; i < group.Entries.Count; i++)
                {
                    rows.RemoveAt(index + 1);
                }
            }
        }
        /// <summary>
        /// When VpnServerManager.requestedSlot is positive, a click connects to that server without
        /// changing the stored selection. Otherwise, choosing a different server moves the
        /// selection flag, saves it as the category's active server and switches page. Clicking the
        /// server already selected only notifies listeners.
        /// </summary>
        private void SelectServer(ServerRow row)
        {
            string text = row.Group.GetName();
            if (VpnServerManager.requestedSlot > 0)
            {
                VpnServerManager.Connect(text);
                (Window.GetWindow(this) as MainWindow)?.ShowPage(StringDecoder2.ResolveString(1901909834));
                RaiseChanged();
            }
            else if (!(text == selectedName))
            {
                if (selectedRow != null)
                {
                    selectedRow.IsSelected = false;
                }
                selectedName = text;
                selectedRow = row;
                row.IsSelected = true;
                ServerService.SetActiveServer(categoryId, row.Group);
                (Window.GetWindow(this) as MainWindow)?.ShowPage(StringDecoder2.ResolveString(1901909834));
                RaiseChanged();
            }
            else
            {
                RaiseChanged();
            }
        }
        /// <summary>
        /// Listeners told when a server choice is made; changed only through the compare-and-swap
        /// loops below.
        /// </summary>
        private Action changeHandlers;

        /// <summary>
        /// Combines the handler with the current list and stores the result only if the field still
        /// holds the list it started from; if another thread changed it meanwhile, the loop tries
        /// again with the new value.
        /// </summary>
        public void AddChangeHandler(Action handler)
        {
            Action action = changeHandlers;
            Action action2;
            do
            {
                action2 = action;
                Action value = (Action)Delegate.Combine(action2, handler);
                action = Interlocked.CompareExchange(ref changeHandlers, value, action2);
            }
            while (action != action2);
        }
        public void RemoveChangeHandler(Action handler)
        {
            Action action = changeHandlers;
            Action action2;
            do
            {
                action2 = action;
                Action value = (Action)Delegate.Remove(action2, handler);
                action = Interlocked.CompareExchange(ref changeHandlers, value, action2);
            }
            while (action != action2);
        }
        /// <summary>
        /// Errors from listeners are discarded, so a failing listener cannot break selection; it
        /// also stops any later listeners from running.
        /// </summary>
        private void RaiseChanged()
        {
            try
            {
                changeHandlers?.Invoke();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Changes the favorite through ServerService, then reads favor back from the entry to set
        /// the star, so the glyph shows the stored value. The row is not moved even when favorite
        /// sort is active until the next rebuild.
        /// </summary>
        private void ToggleFavorite(ServerRow row)
        {
            ServerService.ToggleFavorite(row.Group);
            row.StarGlyph = ((row.Group.favor == 1) ? StringDecoder2.ResolveString(1902109475) : StringDecoder2.ResolveString(1902116295));
            row.StarBrush = ((row.Group.favor == 1) ? ResourceBrush(StringDecoder2.ResolveString(1901878477)) : ResourceBrush(StringDecoder2.ResolveString(1901871394)));
        }
        /// <summary>
        /// Starts a probe for each row whose name has no result yet; the tasks are not awaited, so
        /// results arrive in any order.
        /// </summary>
        private void PingGroup(RankedRowViewModel group)
        {
            foreach (ServerRow item in group.Entries)
            {
                if (!pings.ContainsKey(item.Group.mName))
                {
                    PingServerAsync(item);
                }
            }
        }
        /// <summary>
        /// Probes the gateway address when one is set, otherwise the server address. The result is
        /// stored by name even if the row is gone, and the current row is found through serverRows
        /// because a rebuild may have replaced this one.
        /// </summary>
        private async Task PingServerAsync(ServerRow row)
        {
            await pingGate.WaitAsync();
            try
            {
                ServerEntry2 entry = row.Group;
                long ping = await LatencyProber.PingAsync((!string.IsNullOrWhiteSpace(entry.gateway_ip)) ? entry.gateway_ip : entry.mAddress, 1500);
                pings[entry.mName] = ping;
                if (serverRows.TryGetValue(entry.mName, out var value))
                {
                    value.PingText = ((ping < 0) ? StringDecoder2.ResolveString(1901878489) : (ping + StringDecoder2.ResolveString(1901983729)));
                    value.PingBrush = GetPingBrush(ping);
                    if (value.Details != null)
                    {
                        value.Details.UpdateBest(ping, GetPingBrush);
                    }
                }
            }
            finally
            {
                // Released in finally, so a probe that throws still frees its slot for waiting
                // probes.
                pingGate.Release();
            }
        }
        /// <summary>
        /// Does nothing without credentials. Keeps the current cancellation source unless it was
        /// cancelled, for example by OnControlUnloaded, in which case it is disposed and replaced.
        /// Then it starts the timer and runs a status refresh without forcing.
        /// </summary>
        private void StartStatusUpdates()
        {
            if (CredentialCheck.HasCredentials())
            {
                if (statusCts == null || statusCts.IsCancellationRequested)
                {
                    if (statusCts != null)
                    {
                        try
                        {
                            statusCts.Dispose();
                        }
                        catch { }
                    }
                    statusCts = new CancellationTokenSource();
                }
                StartStatusTimer();
                RefreshStatusAsync(false);
            }
        }
        /// <summary>
        /// Cancels and disposes the current source so any refresh in progress stops applying
        /// results, then, if credentials exist, starts again with a forced refresh. Without
        /// credentials statusCts stays null and the timer ticks do nothing.
        /// </summary>
        private void RestartStatusUpdates()
        {
            try
            {
                CancellationTokenSource cts = statusCts;
                if (cts != null)
                {
                    cts.Cancel();
                }
            }
            catch
            {
            }
            try
            {
                CancellationTokenSource cts2 = statusCts;
                if (cts2 != null)
                {
                    cts2.Dispose();
                }
            }
            catch
            {
            }
            statusCts = null;
            if (CredentialCheck.HasCredentials())
            {
                statusCts = new CancellationTokenSource();
                StartStatusTimer();
                RefreshStatusAsync(true);
            }
        }
        /// <summary>
        /// Takes the token once before awaiting, so a refresh whose source is cancelled later never
        /// applies results, even after statusCts has been replaced. Results are applied only when
        /// RefreshAsync returns true.
        /// </summary>
        private async void RefreshStatusAsync(bool forceRefresh)
        {
            try
            {
                if (CredentialCheck.HasCredentials() && statusCts != null)
                {
                    CancellationToken cancellationToken = statusCts.Token;
                    try
                    {
                        if ((await RemoteConfig.RefreshAsync(cancellationToken, forceRefresh)) && !cancellationToken.IsCancellationRequested)
                        {
                            ApplyStatus();
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Updates every row on screen: a row without a status entry gets the same text used for a
        /// failed probe. Rows in closed groups are also updated because serverRows holds all built
        /// rows.
        /// </summary>
        private void ApplyStatus()
        {
            try
            {
                foreach (ServerRow value in serverRows.Values)
                {
                    if (RemoteConfig.TryFindEntry(value.Group.mName, value.Group.mAddress, out ServerSettings result) && result != null)
                    {
                        SetLoadStatus(value, result.Placeholder);
                    }
                    else
                    {
                        SetLoadStatus(value, StringDecoder2.ResolveString(1901878489));
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Only the five recognized statuses get a tinted background; any other text is shown
        /// uncolored on a transparent fill, and a null status shows as empty.
        /// </summary>
        private void SetLoadStatus(ServerRow row, string status)
        {
            Brush brush = GetLoadBrush(status);
            bool flag = status == StringDecoder2.ResolveString(1901872925) || status == StringDecoder2.ResolveString(1902109488) || status == StringDecoder2.ResolveString(1902109511) || status == StringDecoder2.ResolveString(1902109533) || status == StringDecoder2.ResolveString(1902109536);
            row.LoadText = (string.IsNullOrEmpty(status) ? string.Empty : status);
            row.LoadBrush = brush;
            row.LoadFill = (flag ? GetFillBrush(brush) : Brushes.Transparent);
        }
        /// <summary>
        /// Maps each recognized status to its color; one uses the fixed orange brush instead of a
        /// resource. Unrecognized text gets the normal text brush.
        /// </summary>
        private Brush GetLoadBrush(string status)
        {
            if (status == StringDecoder2.ResolveString(1901872925))
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901871435));
            }
            if (status == StringDecoder2.ResolveString(1902109488))
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901871422));
            }
            if (status == StringDecoder2.ResolveString(1902109511))
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901878477));
            }
            if (status == StringDecoder2.ResolveString(1902109533))
            {
                return orangeBrush;
            }
            if (status == StringDecoder2.ResolveString(1902109536))
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901872684));
            }
            return ResourceBrush(StringDecoder2.ResolveString(1901871394));
        }
        /// <summary>
        /// Makes a copy of the color at alpha 38 out of 255 (about 15% opacity) for row
        /// backgrounds; only solid brushes are supported, other brushes give transparent.
        /// </summary>
        private static Brush GetFillBrush(Brush brush)
        {
            if (!(brush is SolidColorBrush solidColorBrush))
            {
                return Brushes.Transparent;
            }
            Color color = solidColorBrush.Color;
            if (!fillBrushCache.TryGetValue(color, out Brush value))
            {
                SolidColorBrush solidColorBrush2 = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B));
                // Frozen so the shared static brush can be used from any thread and never changes.
                solidColorBrush2.Freeze();
                fillBrushCache[color] = solidColorBrush2;
                value = solidColorBrush2;
            }
            return value;
        }
        private static Brush CreateFrozenBrush(Color color)
        {
            SolidColorBrush solidColorBrush = new SolidColorBrush(color);
            solidColorBrush.Freeze();
            return solidColorBrush;
        }
        /// <summary>
        /// Creates the timer once and hooks its tick a single time, then only restarts it, so
        /// repeated calls do not add duplicate tick handlers. Math.Max(5, 30) always gives 30
        /// seconds.
        /// </summary>
        private void StartStatusTimer()
        {
            if (CredentialCheck.HasCredentials())
            {
                if (statusTimer == null)
                {
                    statusTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(Math.Max(5, 30))
                    };
                    statusTimer.Tick += new EventHandler(OnStatusTimerTick);
                }
                if (!statusTimer.IsEnabled)
                {
                    statusTimer.Start();
                }
            }
        }
        private void OnGroupHeaderClick(object sender, MouseButtonEventArgs e)
        {
            RankedRowViewModel group = (sender as FrameworkElement)?.DataContext as RankedRowViewModel;
            if (group != null)
            {
                ToggleGroup(group);
            }
        }
        private void OnServerClick(object sender, MouseButtonEventArgs e)
        {
            ServerRow row = (sender as FrameworkElement)?.DataContext as ServerRow;
            if (row != null)
            {
                SelectServer(row);
            }
        }
        private void OnStarClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the click stops routing to elements that contain the star.
            e.Handled = true;
            ServerRow row = (sender as FrameworkElement)?.DataContext as ServerRow;
            if (row != null)
            {
                ToggleFavorite(row);
            }
        }
        /// <summary>
        /// Remembers the row under the menu and sets the header of the second item to match its
        /// favorite state; this depends on the second menu item being the favorite item.
        /// </summary>
        private void OnServerMenuOpened(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = sender as ContextMenu;
            FrameworkElement target = menu?.PlacementTarget as FrameworkElement;
            contextRow = target?.DataContext as ServerRow;
            if (menu != null && menu.Items.Count >= 2)
            {
                MenuItem favoriteItem = menu.Items[1] as MenuItem;
                if (favoriteItem != null && contextRow != null)
                {
                    favoriteItem.Header = (contextRow.Group.favor == 1) ? StringDecoder2.ResolveString(1901943507) : StringDecoder2.ResolveString(1901943431);
                }
            }
        }
        /// <summary>
        /// Pings the server again even when a result is cached, since PingServerAsync does not
        /// check pings.
        /// </summary>
        private async void OnPingClick(object sender, RoutedEventArgs e)
        {
            if (contextRow != null)
            {
                await PingServerAsync(contextRow);
            }
        }
        private void OnFavoriteClick(object sender, RoutedEventArgs e)
        {
            if (contextRow != null)
            {
                ToggleFavorite(contextRow);
            }
        }
        /// <summary>
        /// FindResource throws when the key is missing, so every resolved brush key has to exist in
        /// the control's resources.
        /// </summary>
        private Brush ResourceBrush(string key)
        {
            return (Brush)FindResource(key);
        }
        /// <summary>
        /// Negative (failed) latency and latency above 150 share one brush; below 80 gets another,
        /// and 80 to 150 a third. For example, 80 gives the third brush and 151 the failed brush.
        /// </summary>
        private Brush GetPingBrush(long ping)
        {
            if (ping < 0)
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901872684));
            }
            if (ping < 80)
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901871435));
            }
            if (ping <= 150)
            {
                return ResourceBrush(StringDecoder2.ResolveString(1901878477));
            }
            return ResourceBrush(StringDecoder2.ResolveString(1901872684));
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            UpdateScrollMargin();
        }

        /// <summary>
        /// Stops the timer and cancels refreshes, but keeps the cancelled source;
        /// StartStatusUpdates sees that it is cancelled and replaces it the next time it runs.
        /// </summary>
        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            statusTimer?.Stop();
            try
            {
                statusCts?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each tick runs an unforced refresh with the current cancellation source; if statusCts is
        /// null the call does nothing.
        /// </summary>
        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            RefreshStatusAsync(false);
        }
    }

}

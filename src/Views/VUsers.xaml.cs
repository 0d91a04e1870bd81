using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace Views
{
    // Overlay chi tiết một bản ghi. WebView2 được khởi tạo LƯỜI (chỉ khi lần đầu mở overlay),
    // NavigationStarting chặn link http(s) mở qua trình duyệt, tắt script + menu ngữ cảnh + DevTools.
    public sealed class ReportOverlay : UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool webViewInitStarted;
        private bool webViewReady;
        private bool webViewFailed;
        private ServerRecord currentRecord;

        internal Grid Overlay;
        internal Border StatusBadge;
        internal TextBlock StatusText;
        internal Border AuxBorder;
        internal TextBlock CategoryText;
        internal Border FlagBorder;
        internal TextBlock FlagText;
        internal TextBlock TitleText;
        internal TextBlock DetailsText;
        internal Microsoft.Web.WebView2.Wpf.WebView2 WebView;
        internal ScrollViewer FallbackScroller;
        internal TextBlock FallbackText;

        private bool contentLoaded;

        public ReportOverlay()
        {
            this.InitializeComponent();
        }

        internal void ShowReport(ServerRecord e)
        {
            if (e == null) return;
            this.currentRecord = e;
            this.FillDetails(e);
            this.Overlay.Visibility = Visibility.Visible;
            // Khởi tạo WebView2 LƯỜI khi lần đầu mở.
            this.InitWebView();
        }

        internal void Hide()
        {
            this.Overlay.Visibility = Visibility.Collapsed;
        }

        private void CloseButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) { this.Hide(); }

        // Click nền mờ ngoài panel -> đóng overlay.
        private void Overlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { this.Hide(); }

        private void FillDetails(ServerRecord e)
        {
            this.TitleText.Text = e.Name ?? string.Empty;

            this.StatusText.Text = GetTypeLabel(e.Type);
            Brush pkgBrush = this.GetTypeBrush(e.Type);
            this.StatusText.Foreground = pkgBrush;
            this.StatusBadge.Background = MakeTintBrush(pkgBrush);

            this.CategoryText.Text = GetCountryLabel(e.Country);

            bool isActive = e.IsEnabled;
            this.FlagText.Text = isActive ? StringDecoder2.ResolveString(1901872589) : StringDecoder2.ResolveString(1901872544);
            Brush statusBrush = (Brush)this.FindResource(isActive ? StringDecoder2.ResolveString(1901871435) : StringDecoder2.ResolveString(1901872684));
            this.FlagText.Foreground = statusBrush;
            this.FlagBorder.Background = MakeTintBrush(statusBrush);

            this.DetailsText.Text = BuildDetailsText(e);
        }

        private async void InitWebView()
        {
            if (this.webViewFailed)
            {
                this.ShowFallbackText();
                return;
            }
            if (!this.webViewInitStarted)
            {
                this.webViewInitStarted = true;
                try
                {
                    var ip1 = await EnvironmentFactory.GetEnvironmentAsync();
                    await this.WebView.EnsureCoreWebView2Async(ip1);
                    var cws = this.WebView.CoreWebView2.Settings;
                    try { cws.IsScriptEnabled = false; } catch { }
                    try { cws.AreDefaultContextMenusEnabled = false; } catch { }
                    try { cws.AreDevToolsEnabled = false; } catch { }
                    this.WebView.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
                    this.webViewReady = true;
                }
                catch
                {
                    // WebView2 không tạo được -> fallback text.
                    this.WebView.Visibility = Visibility.Collapsed;
                    this.FallbackScroller.Visibility = Visibility.Visible;
                    this.webViewFailed = true;
                    this.ShowFallbackText();
                    return;
                }
            }
            if (this.webViewReady)
                this.NavigateReport();
        }

        private void NavigateReport()
        {
            if (this.currentRecord == null) return;
            try { this.WebView.CoreWebView2.NavigateToString(BuildReportHtml(this.currentRecord)); }
            catch
            {
                // NavigateToString lỗi -> chuyển về fallback text.
                this.WebView.Visibility = Visibility.Collapsed;
                this.FallbackScroller.Visibility = Visibility.Visible;
                this.ShowFallbackText();
            }
        }

        private void ShowFallbackText()
        {
            if (this.currentRecord == null) return;
            var sb = new StringBuilder();
            if (this.currentRecord.Reports != null && this.currentRecord.Reports.Count > 0)
            {
                foreach (var report in this.currentRecord.Reports)
                {
                    sb.Append(GetKindLabel(report.Kind));
                    if (!string.IsNullOrWhiteSpace(report.Label)) sb.Append(StringDecoder2.ResolveString(1901872554)).Append(report.Label);
                    sb.Append('\n').Append(StripMarkup(report.Body)).Append(StringDecoder2.ResolveString(1902114706));
                }
            }
            else
            {
                sb.Append(StripMarkup(this.currentRecord.Notes));
            }
            this.FallbackText.Text = sb.ToString().Trim();
        }

        // Chặn link http(s) -> mở qua trình duyệt mặc định.
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string strA = e.Uri ?? string.Empty;
            if (strA.StartsWith(StringDecoder2.ResolveString(1901927592), StringComparison.OrdinalIgnoreCase) || strA.StartsWith(StringDecoder2.ResolveString(1901927583), StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                try { Process.Start(strA); } catch { }
            }
        }

        private static string BuildReportHtml(ServerRecord vuser)
        {
            bool light = HostInfo.IsLightTheme();
            string glowGreen = light ? StringDecoder2.ResolveString(1902114747) : StringDecoder2.ResolveString(1902114729);
            string textAlt = light ? StringDecoder2.ResolveString(1902114759) : StringDecoder2.ResolveString(1902114741);
            string dot = light ? StringDecoder2.ResolveString(1902114787) : StringDecoder2.ResolveString(1902114769);
            string barN = light ? StringDecoder2.ResolveString(1902114575) : StringDecoder2.ResolveString(1902114813);
            string labelN = light ? StringDecoder2.ResolveString(1902114585) : StringDecoder2.ResolveString(1901951471);
            string tokN = light ? StringDecoder2.ResolveString(1902114597) : StringDecoder2.ResolveString(1902114603);
            var hh = new StringBuilder(StringDecoder2.ResolveString(1902114615));
            hh.Append(StringDecoder2.ResolveString(1902114687));
            hh.Append(StringDecoder2.ResolveString(1902113973));
            hh.Append(StringDecoder2.ResolveString(1902113991)).Append(glowGreen).Append(StringDecoder2.ResolveString(1902113800)).Append(textAlt).Append(StringDecoder2.ResolveString(1902113818));
            hh.Append(StringDecoder2.ResolveString(1902114182)).Append(labelN).Append('}');
            hh.Append(StringDecoder2.ResolveString(1902114199));
            hh.Append(StringDecoder2.ResolveString(1902114257)).Append(tokN).Append(StringDecoder2.ResolveString(1902114298));
            hh.Append(StringDecoder2.ResolveString(1902114064)).Append(tokN).Append(StringDecoder2.ResolveString(1902114125));
            hh.Append(StringDecoder2.ResolveString(1902114150)).Append(barN).Append(StringDecoder2.ResolveString(1902115506));
            hh.Append(StringDecoder2.ResolveString(1902115546)).Append(labelN).Append(StringDecoder2.ResolveString(1902113800)).Append(dot).Append('}');
            hh.Append(StringDecoder2.ResolveString(1902115356)).Append(barN).Append(StringDecoder2.ResolveString(1902115404));
            hh.Append(StringDecoder2.ResolveString(1902115440)).Append(dot).Append(StringDecoder2.ResolveString(1902115733));
            hh.Append(StringDecoder2.ResolveString(1902115790)).Append(barN).Append(StringDecoder2.ResolveString(1902115588));
            hh.Append(StringDecoder2.ResolveString(1902115618));
            if (vuser.Reports != null && vuser.Reports.Count > 0)
            {
                foreach (var report in vuser.Reports)
                {
                    hh.Append(StringDecoder2.ResolveString(1902115662)).Append(Esc(GetKindLabel(report.Kind)));
                    if (!string.IsNullOrWhiteSpace(report.Label)) hh.Append(StringDecoder2.ResolveString(1901872554)).Append(Esc(report.Label));
                    hh.Append(StringDecoder2.ResolveString(1902115707)).Append(report.Body ?? string.Empty).Append(StringDecoder2.ResolveString(1902115707));
                }
            }
            else
            {
                hh.Append(vuser.Notes ?? string.Empty);
            }
            hh.Append(StringDecoder2.ResolveString(1902115702));
            return hh.ToString();
        }

        private static string GetTypeLabel(string packageType)
        {
            string key = (packageType ?? string.Empty).ToLowerInvariant();
            if (key == StringDecoder2.ResolveString(1901872130)) return StringDecoder2.ResolveString(1902114969);
            if (key == StringDecoder2.ResolveString(1901872147)) return StringDecoder2.ResolveString(1902115002);
            if (key == StringDecoder2.ResolveString(1901872175)) return StringDecoder2.ResolveString(1902114997);
            return StringDecoder2.ResolveString(1902115008);
        }

        private Brush GetTypeBrush(string packageType)
        {
            string key = (packageType ?? string.Empty).ToLowerInvariant();
            if (key == StringDecoder2.ResolveString(1901872130)) return (Brush)this.FindResource(StringDecoder2.ResolveString(1901872684));
            if (key == StringDecoder2.ResolveString(1901872147)) return (Brush)this.FindResource(StringDecoder2.ResolveString(1901878477));
            if (key == StringDecoder2.ResolveString(1901872175)) return (Brush)this.FindResource(StringDecoder2.ResolveString(1901871422));
            return (Brush)this.FindResource(StringDecoder2.ResolveString(1901878455));
        }

        // Nền cùng màu với alpha 40 làm nền chip.
        private static Brush MakeTintBrush(Brush brush)
        {
            var scb = brush as SolidColorBrush;
            if (scb == null) return Brushes.Transparent;
            var basis = scb.Color;
            var bg = new SolidColorBrush(Color.FromArgb(40, basis.R, basis.G, basis.B));
            bg.Freeze();
            return bg;
        }
        private static string GetCountryLabel(string country)
            => string.Equals(country, StringDecoder2.ResolveString(1901872226), StringComparison.OrdinalIgnoreCase) ? StringDecoder2.ResolveString(1901872519) : StringDecoder2.ResolveString(1901872240);
        private static string GetKindLabel(string packageType)
        {
            string key = (packageType ?? string.Empty).ToLowerInvariant();
            if (key == StringDecoder2.ResolveString(1902115024)) return StringDecoder2.ResolveString(1902114905);
            if (key == StringDecoder2.ResolveString(1902115044)) return StringDecoder2.ResolveString(1902114936);
            if (key == StringDecoder2.ResolveString(1902114827)) return StringDecoder2.ResolveString(1902115227);
            if (key == StringDecoder2.ResolveString(1902114842)) return StringDecoder2.ResolveString(1902115258);
            if (key == StringDecoder2.ResolveString(1902114859)) return StringDecoder2.ResolveString(1902115291);
            if (key == StringDecoder2.ResolveString(1902114891)) return StringDecoder2.ResolveString(1902115302);
            if (key == StringDecoder2.ResolveString(1902114875)) return StringDecoder2.ResolveString(1902115099);
            return string.IsNullOrWhiteSpace(packageType) ? StringDecoder2.ResolveString(1901878489) : packageType;
        }
        private static string BuildDetailsText(ServerRecord e)
        {
            var sb = new List<string>();
            if (!string.IsNullOrWhiteSpace(e.PublicKey))
            {
                string l = StringDecoder2.ResolveString(1902115116) + e.PublicKey;
                if (!string.IsNullOrWhiteSpace(e.PrivateKey)) l += StringDecoder2.ResolveString(1902115151) + e.PrivateKey;
                sb.Add(l);
            }
            if (!string.IsNullOrWhiteSpace(e.Endpoint)) sb.Add(StringDecoder2.ResolveString(1902115162) + e.Endpoint);
            return string.Join(StringDecoder2.ResolveString(1902115183), sb.ToArray());
        }
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace(StringDecoder2.ResolveString(1901949491), StringDecoder2.ResolveString(1902115199)).Replace(StringDecoder2.ResolveString(1901899522), StringDecoder2.ResolveString(1902116491)).Replace(StringDecoder2.ResolveString(1902116480), StringDecoder2.ResolveString(1902116504));
        }

        private static string StripMarkup(string dataL)
        {
            if (string.IsNullOrEmpty(dataL)) return string.Empty;
            string s = Regex.Replace(dataL, StringDecoder2.ResolveString(1902116501), string.Empty);
            s = s.Replace(StringDecoder2.ResolveString(1902116519), StringDecoder2.ResolveString(1901969626));
            s = s.Replace(StringDecoder2.ResolveString(1902115199), StringDecoder2.ResolveString(1901949491)).Replace(StringDecoder2.ResolveString(1902116491), StringDecoder2.ResolveString(1901899522)).Replace(StringDecoder2.ResolveString(1902116504), StringDecoder2.ResolveString(1902116480));
            s = s.Replace(StringDecoder2.ResolveString(1902116530), StringDecoder2.ResolveString(1901982134));
            s = Regex.Replace(s, StringDecoder2.ResolveString(1902116557), StringDecoder2.ResolveString(1901969626));
            return s.Trim();
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringDecoder2.ResolveString(1902116568), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
            this.Overlay = ((System.Windows.Controls.Grid)(target));
            this.Overlay.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Overlay_MouseLeftButtonDown);
            return;
            case 2:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((s, e) => { e.Handled = true; } );
            return;
            case 3:
            this.StatusBadge = ((System.Windows.Controls.Border)(target));
            return;
            case 4:
            this.StatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            this.AuxBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 6:
            this.CategoryText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 7:
            this.FlagBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 8:
            this.FlagText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 9:
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.CloseButton_MouseLeftButtonUp);
            return;
            case 10:
            this.TitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 11:
            this.DetailsText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 12:
            this.WebView = ((Microsoft.Web.WebView2.Wpf.WebView2)(target));
            return;
            case 13:
            this.FallbackScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 14:
            this.FallbackText = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this.contentLoaded = true;
        }
    }

    public sealed class SettingsPanel : UserControl, System.Windows.Markup.IComponentConnector
    {
        internal TextBlock HeaderText;
        internal Border WarningBorder;
        internal Border SectionBorder;
        internal CheckBox OptOutCheckBox;
        internal Border OptionsBorder;
        internal RadioButton ModeDefaultRadio;
        internal RadioButton ModeCompactRadio;
        internal RadioButton ModeExpandedRadio;
        internal AppSelectionControl ItemList;

        private readonly IEntryStore entryStore = new StoreAdapter();
        private bool contentLoaded;

        public SettingsPanel()
        {
            this.InitializeComponent();
            SplitTunnelManager.RestoreSplitTunnel();
            this.ItemList.SetProfile(this.entryStore);
            // Mỗi lần panel hiện -> sync lại UI.
            this.IsVisibleChanged += (s, e) => { if (this.IsVisible) this.SyncFromPreferences(); };
            NetworkHelper.AddChangedHandler(this.OnNetworkChanged);
        }

        private void SyncFromPreferences()
        {
            SplitTunnelManager.EnsureFirewallMode();
            this.ModeExpandedRadio.Visibility = SplitTunnelManager.IsFirewallActive() ? Visibility.Visible : Visibility.Collapsed;
            int mode = SplitTunnelManager.GetFirewallMode();
            this.ModeDefaultRadio.IsChecked = mode == 0;
            this.ModeCompactRadio.IsChecked = mode == 1;
            this.ModeExpandedRadio.IsChecked = mode == 2;
            this.OptOutCheckBox.IsChecked = SplitTunnelManager.IsSplitTunnelEnabled();
            this.ItemList.RefreshCheckBoxes();
            WarningBorder.Visibility = SplitTunnelManager.IsVpnConnected() ? Visibility.Visible : Visibility.Collapsed;
            this.UpdateOptionsState();
        }

        private void UpdateOptionsState()
        {
            bool optedOut = this.OptOutCheckBox.IsChecked.GetValueOrDefault();
            Visibility vis = optedOut ? Visibility.Collapsed : Visibility.Visible;
            this.HeaderText.Visibility = vis;
            this.OptionsBorder.Visibility = vis;
            this.ItemList.Visibility = vis;
            if (optedOut) return;
            this.OptionsBorder.IsEnabled = true; this.OptionsBorder.Opacity = 1.0;
            bool listEnabled = !this.ModeDefaultRadio.IsChecked.GetValueOrDefault();
            this.ItemList.IsEnabled = listEnabled;
            this.ItemList.Opacity = listEnabled ? 1.0 : 0.5;
        }

        // Click radio -> lưu mode.
        private void ModeRadio_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int mode = 0;
            if (sender == this.ModeCompactRadio) mode = 1;
            else if (sender == this.ModeExpandedRadio) mode = 2;
            SplitTunnelManager.SetFirewallMode(mode);
            this.UpdateOptionsState();
        }

        private void OptOutCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SplitTunnelManager.SetSplitTunnel(this.OptOutCheckBox.IsChecked.GetValueOrDefault());
            this.SyncFromPreferences();
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this.contentLoaded)
            {
                return;
            }
            this.contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringDecoder2.ResolveString(1902104935), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateEventDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
            this.HeaderText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 2:
            this.WarningBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.SectionBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 4:
            this.OptOutCheckBox = ((System.Windows.Controls.CheckBox)(target));
            this.OptOutCheckBox.Click += new System.Windows.RoutedEventHandler(this.OptOutCheckBox_Click);
            return;
            case 5:
            this.OptionsBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 6:
            this.ModeDefaultRadio = ((System.Windows.Controls.RadioButton)(target));
            this.ModeDefaultRadio.Click += new System.Windows.RoutedEventHandler(this.ModeRadio_Click);
            return;
            case 7:
            this.ModeCompactRadio = ((System.Windows.Controls.RadioButton)(target));
            this.ModeCompactRadio.Click += new System.Windows.RoutedEventHandler(this.ModeRadio_Click);
            return;
            case 8:
            this.ModeExpandedRadio = ((System.Windows.Controls.RadioButton)(target));
            this.ModeExpandedRadio.Click += new System.Windows.RoutedEventHandler(this.ModeRadio_Click);
            return;
            case 9:
            this.ItemList = ((AppSelectionControl)(target));
            return;
            }
            this.contentLoaded = true;
        }

        // Panel đang hiển thị -> cập nhật kịp thời (panel ẩn thì IsVisibleChanged lo).
        private void OnNetworkChanged()
        {
            this.Dispatcher.BeginInvoke(new System.Action(() => { if (this.IsVisible) this.SyncFromPreferences(); }));
        }
    }

    public sealed class RankedRowViewModel : ObservableBase
    {
        public string Key;
        public List<ServerRow> Entries;
        public bool IsSelected;

        private string name, countText;
        private ImageSource flag;
        private string flagBadge;
        private Visibility flagBadgeVisibility;
        private long bestValue = -1L;
        private string bestText = StringDecoder2.ResolveString(1901878489);
        private Brush bestBrush;
        private string chevron = StringDecoder2.ResolveString(1902116063);
        private Visibility colsVisibility = Visibility.Collapsed;

        public string Name { get => name; set => name = value; }
        public string CountText { get => countText; set => countText = value; }
        public ImageSource Flag { get => flag; set => flag = value; }
        public string FlagBadge { get => flagBadge; set => flagBadge = value; }
        public Visibility FlagBadgeVisibility { get => flagBadgeVisibility; set => flagBadgeVisibility = value; }
        public string BestText
        {
            get => bestText;
            set { if (bestText != value) { bestText = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902116054)); } }
        }
        public Brush BestBrush
        {
            get => bestBrush;
            set { if (!ReferenceEquals(bestBrush, value)) { bestBrush = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902116071)); } }
        }
        public string Chevron
        {
            get => chevron;
            set { if (chevron != value) { chevron = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902116087)); } }
        }
        public Visibility ColsVisibility
        {
            get => colsVisibility;
            set { if (colsVisibility != value) { colsVisibility = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902115841)); } }
        }

        // Giữ giá trị nhỏ nhất (bỏ qua giá trị âm), cập nhật text + brush.
        public void UpdateBest(long res, Func<long, Brush> colorFor)
        {
            if (res < 0L) return;
            if (bestValue < 0L || res < bestValue)
            {
                bestValue = res; BestText = res + StringDecoder2.ResolveString(1901983729); BestBrush = colorFor(res);
            }
        }
    }

    public sealed class StatusRowViewModel : ObservableBase
    {
        public string Key;
        public List<StatusItemModel> Entries;
        public bool IsSelected;
        public bool IsHighlighted;

        private string name, countText;
        private ImageSource flag;
        private string flagBadge;
        private Visibility flagBadgeVisibility;
        private string statusText = StringDecoder2.ResolveString(1902111688);
        private Brush statusBrush;
        private string chevron = StringDecoder2.ResolveString(1902116063);
        private Visibility colsVisibility = Visibility.Collapsed;

        public string Name { get => name; set => name = value; }
        public string CountText { get => countText; set => countText = value; }
        public ImageSource Flag { get => flag; set => flag = value; }
        public string FlagBadge { get => flagBadge; set => flagBadge = value; }
        public Visibility FlagBadgeVisibility { get => flagBadgeVisibility; set => flagBadgeVisibility = value; }
        public string StatusText
        {
            get => statusText;
            set { if (statusText != value) { statusText = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902110888)); } }
        }
        public Brush StatusBrush
        {
            get => statusBrush;
            set { if (!ReferenceEquals(statusBrush, value)) { statusBrush = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902110911)); } }
        }
        public string Chevron
        {
            get => chevron;
            set { if (chevron != value) { chevron = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902116087)); } }
        }
        public Visibility ColsVisibility
        {
            get => colsVisibility;
            set { if (colsVisibility != value) { colsVisibility = value; this.OnPropertyChanged(StringDecoder2.ResolveString(1902115841)); } }
        }
    }
}

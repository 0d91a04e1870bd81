/*
 * Shows a resizable window listing the entries held by LogBuffer, with a text search, four level
 * filter buttons, and copy, clear and close actions. The constructor copies the buffer's current
 * entries into allEntries and registers a listener for new ones. New entries reach AddEntry on the
 * UI thread through BeginInvoke. filteredEntries holds the entries that pass MatchesFilter and the
 * list box items follow it. RefreshList rebuilds both from allEntries whenever the filter or
 * search changes. The autoScroll flag keeps the view on the newest entry until the user scrolls
 * away from the bottom, and closing the form removes the listener.
 */
using OpenVPNUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public sealed partial class LogViewerForm : Form {
    /// <summary>
    /// Carries one entry and its form so that a parameterless method can be handed to BeginInvoke.
    /// OnLogEntry fills it, and AddEntryOnUiThread then runs on the UI thread.
    /// </summary>
    private sealed class LogEntryDispatcher {
        public LogBuffer.LogEntry Entry;
        public LogViewerForm Owner;
        public void AddEntryOnUiThread() => Owner.AddEntry(Entry);
    }

    /// <summary>
    /// A list box with optimized double buffering turned on, painting only in WM_PAINT and a full
    /// redraw on resize, which reduces flicker when owner-drawn rows arrive in bursts.
    /// </summary>
    private sealed class DoubleBufferedListBox : ListBox {
        public DoubleBufferedListBox() {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // UpdateStyles applies the changed style bits to the existing control.
            UpdateStyles();
        }
    }

    /// <summary>
    /// Holds the context menu's two items so the Opening handler can enable them and relabel Copy
    /// each time the menu opens.
    /// </summary>
    private sealed class LogContextMenu {
        public LogViewerForm Owner;
        public ToolStripMenuItem CopyMenuItem;
        public ToolStripMenuItem SelectAllMenuItem;
        public void OnCopyClicked(object sender, EventArgs e) => Owner.CopySelected();
        public void OnSelectAllClicked(object sender, EventArgs e) => Owner.SelectAll();
        public void OnMenuOpening(object sender, CancelEventArgs e) {
            bool hasSelection = Owner.logListBox.SelectedIndices.Count > 0;
            // Copy stays enabled with nothing selected as long as the list has rows, because
            // CopySelected then falls back to copying every filtered entry.
            CopyMenuItem.Enabled = hasSelection || Owner.logListBox.Items.Count > 0;
            // The label switches between two resource texts depending on whether rows are
            // selected, in step with which copy path CopySelected will take.
            CopyMenuItem.Text = hasSelection ? TextResources2.GetText(StringDecoder2.ResolveString(1901959067)) : TextResources2.GetText(StringDecoder2.ResolveString(1901958771));
            SelectAllMenuItem.Enabled = Owner.logListBox.Items.Count > 0;
        }
    }

    /// <summary>
    /// CreateFilterButton makes one instance per filter button, each holding the LogFilter its
    /// button applies.
    /// </summary>
    private sealed class FilterButtonHandler {
        public LogViewerForm Owner;
        public LogFilter Filter;
        /// <summary>
        /// The filter is stored first so that UpdateFilterButtons highlights the matching button
        /// and RefreshList rebuilds the list under the new filter.
        /// </summary>
        public void OnFilterClick(object sender, EventArgs e) {
            Owner.currentFilter = Filter;
            Owner.UpdateFilterButtons();
            Owner.RefreshList();
        }
    }

    /// <summary>
    /// Emulates a placeholder by writing grey hint text into the box. The form's placeholderActive
    /// flag tells OnSearchTextChanged to treat that text as an empty search.
    /// </summary>
    private sealed class PlaceholderHandler {
        public LogViewerForm Owner;
        public TextBox TextBox;
        public void OnPlaceholderGotFocus(object sender, EventArgs e) {
            if (Owner.placeholderActive) {
                // The flag is cleared before Text is emptied because setting Text raises
                // TextChanged. OnSearchTextChanged must then read the real empty text, not the
                // hint.
                Owner.placeholderActive = false;
                TextBox.Text = string.Empty;
                TextBox.ForeColor = Color.Black;
            }
        }
        public void OnPlaceholderLostFocus(object sender, EventArgs e) {
            // The hint comes back only when the user leaves the box empty; typed text stays in
            // place and keeps filtering.
            if (string.IsNullOrEmpty(TextBox.Text)) {
                // The flag is set before Text is written, so the TextChanged raised by writing the
                // hint resets searchText to empty instead of searching for the hint.
                Owner.placeholderActive = true;
                TextBox.Text = Owner.placeholderText;
                TextBox.ForeColor = Color.Gray;
            }
        }
    }

    private static readonly Color BackgroundColor = Color.White;

    private static readonly Color ListBackgroundColor = Color.FromArgb(250, 251, 250);

    private static readonly Color TitleColor = Color.FromArgb(30, 40, 35);

    private static readonly Color FilterBorderColor = Color.FromArgb(220, 226, 222);

    private static readonly Color PrimaryButtonColor = Color.FromArgb(44, 143, 71);

    private static readonly Color PrimaryButtonHoverColor = Color.FromArgb(52, 160, 82);

    private static readonly Color SecondaryButtonColor = Color.FromArgb(232, 238, 234);

    private static readonly Color SecondaryButtonHoverColor = Color.FromArgb(220, 226, 222);

    private static readonly Color SecondaryButtonTextColor = Color.FromArgb(60, 70, 65);

    private static readonly Color ActiveFilterColor = Color.FromArgb(96, 165, 250);

    private static readonly Color ActiveFilterHoverColor = Color.FromArgb(82, 152, 240);

    private static readonly Color InactiveFilterColor = Color.White;

    private static readonly Color InactiveFilterTextColor = Color.FromArgb(80, 90, 85);

    private static readonly Color MessageTextColor = Color.FromArgb(40, 50, 45);

    /// <summary>
    /// OnLogListDrawItem uses this for both the level label and the message text of Warning rows;
    /// ErrorColor plays the same role for Error rows.
    /// </summary>
    private static readonly Color WarningColor = Color.FromArgb(20, 100, 180);

    private static readonly Color ErrorColor = Color.FromArgb(200, 40, 50);

    /// <summary>
    /// Used for the time column and for the level label of Info and other non-status levels.
    /// </summary>
    private static readonly Color MutedTextColor = Color.FromArgb(140, 150, 145);

    private static readonly Font TitleFont = new Font(StringDecoder2.ResolveString(1901974888), 12f, FontStyle.Bold);

    private static readonly Font ListFont = new Font(StringDecoder2.ResolveString(1901959119), 9f, FontStyle.Regular);

    private static readonly Font ListSmallFont = new Font(StringDecoder2.ResolveString(1901959119), 9f, FontStyle.Regular);

    private static readonly Font ButtonFont = new Font(StringDecoder2.ResolveString(1901974888), 9.5f, FontStyle.Regular);

    private readonly Form ownerForm;

    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96. It stays 0 until InitializeDpiScale runs, which
    /// ScaleValue checks for.
    /// </summary>
    private float dpiScale;

    private Label titleLabel;

    private TextBox searchTextBox;

    private Panel filterPanel;

    private Button allFilterButton;

    private Button infoFilterButton;

    private Button warningFilterButton;

    private Button errorFilterButton;

    private ListBox logListBox;

    private Panel bottomPanel;

    private Button clearButton;

    private Button copyAllButton;

    private Button closeButton;

    /// <summary>
    /// The level filter MatchesFilter applies; only FilterButtonHandler changes it.
    /// </summary>
    private LogFilter currentFilter;

    /// <summary>
    /// Trimmed search text, or empty while the placeholder is showing. It is matched as a
    /// case-insensitive substring of each message.
    /// </summary>
    private string searchText = string.Empty;

    /// <summary>
    /// True while the view should follow new entries. UpdateAutoScroll recomputes it after mouse
    /// wheel or navigation key input.
    /// </summary>
    private bool autoScroll = true;

    /// <summary>
    /// Set at the end of the constructor. AddEntry and RefreshList do nothing until it is true, so
    /// the list is filled only once every control exists.
    /// </summary>
    private bool initialized;

    private bool placeholderActive = true;

    private string placeholderText = string.Empty;

    /// <summary>
    /// True while code is changing the list's items or selection, so OnListMouseWheel skips
    /// recomputing autoScroll during that time.
    /// </summary>
    private bool updatingList;

    /// <summary>
    /// Every entry the form knows, oldest first, capped at 1024 by AddEntry; RefreshList filters
    /// from this list.
    /// </summary>
    private readonly List<LogBuffer.LogEntry> allEntries = new List<LogBuffer.LogEntry>();

    /// <summary>
    /// The subset of allEntries that passes MatchesFilter, kept in step with the list box items;
    /// CopyAll formats this list.
    /// </summary>
    private readonly List<LogBuffer.LogEntry> filteredEntries = new List<LogBuffer.LogEntry>();

    /// <summary>
    /// Kept so the same delegate instance registered with LogBuffer can be removed in OnFormClosed.
    /// </summary>
    private Action<LogBuffer.LogEntry> logListener;

    public LogViewerForm(Form owner) {
        ownerForm = owner;
        Text = TextResources2.GetText(StringDecoder2.ResolveString(1901959078));
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = BackgroundColor;
        Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f);
        // The scale must be known before ClientSize and MinimumSize are computed. At 120 DPI the
        // scale is 1.25, so 720 by 520 becomes 900 by 650.
        InitializeDpiScale();
        ClientSize = new Size(ScaleValue(720), ScaleValue(520));
        MinimumSize = new Size(ScaleValue(520), ScaleValue(360));
        BuildLayout();
        // The layout is built first so the controls exist, then the buffer's contents are loaded,
        // then the listener is added. initialized is set only after these steps, so the
        // RefreshList below is the first call that fills the list.
        LoadEntries();
        SubscribeToLog();
        initialized = true;
        RefreshList();
        ScrollToBottom();
    }

    private void InitializeDpiScale() {
        // Runs once; later calls see a positive scale and return.
        if (dpiScale <= 0f) {
            try {
                using (Graphics graphics = CreateGraphics()) {
                    float dpi = graphics.DpiX;
                    // Readings under 48 DPI fall back to the 96 baseline and give a scale of 1;
                    // any other reading gives a scale of at least 0.5.
                    if (dpi < 48f)
                        dpi = 96f;
                    dpiScale = dpi / 96f;
                }
            } catch {
                // If a Graphics cannot be created, the layout falls back to unscaled pixels.
                dpiScale = 1f;
            }
        }
    }

    private int ScaleValue(int value) {
        if (dpiScale <= 0f)
            InitializeDpiScale();
        // Math.Round defaults to banker's rounding. At scale 1.5, ScaleValue(5) gives 7.5, which
        // rounds to 8, while ScaleValue(3) gives 4.5, which rounds to 4.
        return (int)Math.Round(value * dpiScale);
    }

    /// <summary>
    /// Places controls top to bottom from the initial client size, each set below the previous
    /// one's Bottom; anchors then stretch them as the form resizes.
    /// </summary>
    private void BuildLayout() {
        int num = ScaleValue(20);
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        titleLabel = new Label {
            AutoSize = false,
            Location = new Point(num, ScaleValue(16)),
            Size = new Size(width - num * 2, ScaleValue(28)),
            Font = TitleFont,
            ForeColor = TitleColor,
            Text = TextResources2.GetText(StringDecoder2.ResolveString(1901959078)),
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(titleLabel);
        // At scale 1 the title spans y 16 to 44, so the search box starts at y 54.
        int num2 = titleLabel.Bottom + ScaleValue(10);
        searchTextBox = new TextBox {
            Location = new Point(num, num2),
            Size = new Size(width - num * 2, ScaleValue(26)),
            Font = new Font(StringDecoder2.ResolveString(1901974888), 10f),
            BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // The handler is subscribed before SetPlaceholder, so writing the hint raises it. It sees
        // placeholderActive and sets an empty search, and its RefreshList returns early because
        // initialized is still false.
        searchTextBox.TextChanged += new EventHandler(OnSearchTextChanged);
        SetPlaceholder(searchTextBox, TextResources2.GetText(StringDecoder2.ResolveString(1901959128)));
        Controls.Add(searchTextBox);
        int num3 = searchTextBox.Bottom + ScaleValue(10);
        filterPanel = new Panel {
            Location = new Point(num, num3),
            Size = new Size(width - num * 2, ScaleValue(32)),
            BackColor = BackgroundColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(filterPanel);
        allFilterButton = CreateFilterButton(TextResources2.GetText(StringDecoder2.ResolveString(1901959163)), LogFilter.All);
        infoFilterButton = CreateFilterButton(TextResources2.GetText(StringDecoder2.ResolveString(1901958920)), LogFilter.Info);
        warningFilterButton = CreateFilterButton(TextResources2.GetText(StringDecoder2.ResolveString(1901958940)), LogFilter.Warning);
        errorFilterButton = CreateFilterButton(TextResources2.GetText(StringDecoder2.ResolveString(1901975136)), LogFilter.Error);
        filterPanel.Controls.Add(allFilterButton);
        filterPanel.Controls.Add(infoFilterButton);
        filterPanel.Controls.Add(warningFilterButton);
        filterPanel.Controls.Add(errorFilterButton);
        LayoutFilterButtons();
        UpdateFilterButtons();
        int num4 = ScaleValue(64);
        // The bottom panel is created before the list so the list's height can be taken from
        // bottomPanel.Top. At scale 1 in a 520-high client the panel starts at y 456.
        bottomPanel = new Panel {
            Location = new Point(0, height - num4),
            Size = new Size(width, num4),
            BackColor = BackgroundColor,
            Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right)
        };
        Controls.Add(bottomPanel);
        int num5 = filterPanel.Bottom + ScaleValue(8);
        // The list fills the space between the filter panel and the bottom panel, less an 8-pixel
        // gap. Fixed-height owner-drawn rows let OnLogListDrawItem paint columns, and
        // UpdateAutoScroll relies on that fixed ItemHeight.
        logListBox = new DoubleBufferedListBox {
            Location = new Point(num, num5),
            Size = new Size(width - num * 2, bottomPanel.Top - num5 - ScaleValue(8)),
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = ScaleValue(20),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ListBackgroundColor,
            Font = ListFont,
            IntegralHeight = false,
            HorizontalScrollbar = false,
            SelectionMode = SelectionMode.MultiExtended,
            Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top)
        };
        logListBox.DrawItem += new DrawItemEventHandler(OnLogListDrawItem);
        // Two KeyDown handlers run in turn: OnListKeyDown handles Ctrl+C and Ctrl+A, and
        // OnListNavigationKeyDown handles the scroll keys.
        logListBox.KeyDown += new KeyEventHandler(OnListKeyDown);
        CreateContextMenu();
        logListBox.MouseWheel += new MouseEventHandler(OnListMouseWheel);
        logListBox.KeyDown += new KeyEventHandler(OnListNavigationKeyDown);
        Controls.Add(logListBox);
        int num6 = ScaleValue(34);
        clearButton = CreateSecondaryButton(TextResources2.GetText(StringDecoder2.ResolveString(1901958970)), ScaleValue(80), num6);
        // Clears the shared LogBuffer as well as this form's copy; RefreshList then empties
        // filteredEntries and the list.
        clearButton.Click += delegate {
            LogBuffer.Clear();
            allEntries.Clear();
            RefreshList();
        };
        copyAllButton = CreateSecondaryButton(TextResources2.GetText(StringDecoder2.ResolveString(1901958990)), ScaleValue(110), num6);
        copyAllButton.Click += new EventHandler(OnCopyAllClick);
        closeButton = CreatePrimaryButton(TextResources2.GetText(StringDecoder2.ResolveString(1901976174)), ScaleValue(110), num6);
        closeButton.Click += new EventHandler(OnCloseClick);
        bottomPanel.Controls.Add(clearButton);
        bottomPanel.Controls.Add(copyAllButton);
        bottomPanel.Controls.Add(closeButton);
        // The buttons are placed here and again on every bottom panel resize, because the close
        // button is placed from the panel's right edge.
        LayoutBottomButtons();
        bottomPanel.Resize += new EventHandler(OnBottomPanelResize);
    }

    /// <summary>
    /// Places the four buttons left to right with a 6-pixel scaled gap, centred vertically; a
    /// 32-high panel and 28-high buttons at scale 1 give y = 2. The buttons must already have their
    /// measured widths.
    /// </summary>
    private void LayoutFilterButtons() {
        int num = ScaleValue(0);
        int num2 = ScaleValue(6);
        int x = num;
        int num3 = (filterPanel.Height - allFilterButton.Height) / 2;
        allFilterButton.Location = new Point(x, num3);
        x += allFilterButton.Width + num2;
        infoFilterButton.Location = new Point(x, num3);
        x += infoFilterButton.Width + num2;
        warningFilterButton.Location = new Point(x, num3);
        x += warningFilterButton.Width + num2;
        errorFilterButton.Location = new Point(x, num3);
    }

    /// <summary>
    /// The close button sits at the right margin, clear at the left margin, and copy-all just right
    /// of clear. At scale 1, a 64-high panel and 34-high buttons give y = 15, and in a 720-wide
    /// panel the close button starts at x 590.
    /// </summary>
    private void LayoutBottomButtons() {
        int num = ScaleValue(20);
        int num2 = ScaleValue(10);
        int width = bottomPanel.Width;
        int num3 = (bottomPanel.Height - closeButton.Height) / 2;
        closeButton.Location = new Point(width - closeButton.Width - num, num3);
        clearButton.Location = new Point(num, num3);
        copyAllButton.Location = new Point(clearButton.Right + num2, num3);
    }

    /// <summary>
    /// The width fits the button's text plus 24 scaled pixels, so text measuring 40 pixels gives a
    /// 64-pixel button at scale 1. Clicks go to a FilterButtonHandler bound to filter.
    /// </summary>
    private Button CreateFilterButton(string text, LogFilter filter) {
        FilterButtonHandler handler = new FilterButtonHandler();
        handler.Owner = this;
        handler.Filter = filter;
        Button button = new Button {
            Text = text,
            Height = ScaleValue(28),
            FlatStyle = FlatStyle.Flat,
            Font = new Font(StringDecoder2.ResolveString(1901974888), 8.75f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            TabStop = false,
            AutoSize = false,
            Padding = new Padding(0),
            UseCompatibleTextRendering = false
        };
        try {
            Size size = TextRenderer.MeasureText(text, button.Font);
            button.Width = size.Width + ScaleValue(24);
        } catch {
            // If measuring fails, the button gets a fixed width of 80 scaled pixels.
            button.Width = ScaleValue(80);
        }
        button.FlatAppearance.BorderSize = 1;
        button.Click += new EventHandler(handler.OnFilterClick);
        return button;
    }

    /// <summary>
    /// The button whose filter equals currentFilter gets the active blue style, and the others get
    /// the inactive style.
    /// </summary>
    private void UpdateFilterButtons() {
        ApplyFilterButtonStyle(allFilterButton, currentFilter == LogFilter.All);
        ApplyFilterButtonStyle(infoFilterButton, currentFilter == LogFilter.Info);
        ApplyFilterButtonStyle(warningFilterButton, currentFilter == LogFilter.Warning);
        ApplyFilterButtonStyle(errorFilterButton, currentFilter == LogFilter.Error);
    }

    private static void ApplyFilterButtonStyle(Button button, bool active) {
        // Skips a button that has not been created.
        if (button == null)
            return;
        if (active) {
            button.BackColor = ActiveFilterColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = ActiveFilterColor;
            button.FlatAppearance.MouseOverBackColor = ActiveFilterHoverColor;
        } else {
            button.BackColor = InactiveFilterColor;
            button.ForeColor = InactiveFilterTextColor;
            button.FlatAppearance.BorderColor = FilterBorderColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 242);
        }
    }

    private Button CreatePrimaryButton(string text, int width, int height) {
        return new Button {
            Text = text,
            Width = width,
            Height = height,
            FlatStyle = FlatStyle.Flat,
            BackColor = PrimaryButtonColor,
            ForeColor = Color.White,
            Font = ButtonFont,
            Cursor = Cursors.Hand,
            TabStop = false,
            UseCompatibleTextRendering = false,
            FlatAppearance = {
                BorderSize = 0,
                MouseOverBackColor = PrimaryButtonHoverColor,
                MouseDownBackColor = Color.FromArgb(38, 124, 62)
            }
        };
    }

    private Button CreateSecondaryButton(string text, int width, int height) {
        return new Button {
            Text = text,
            Width = width,
            Height = height,
            FlatStyle = FlatStyle.Flat,
            BackColor = SecondaryButtonColor,
            ForeColor = SecondaryButtonTextColor,
            Font = ButtonFont,
            Cursor = Cursors.Hand,
            TabStop = false,
            UseCompatibleTextRendering = false,
            FlatAppearance = {
                BorderSize = 0,
                MouseOverBackColor = SecondaryButtonHoverColor
            }
        };
    }

    /// <summary>
    /// Stores the hint on the form and in Tag, shows it in grey and wires the focus handlers. The
    /// form has a single placeholderActive flag, so it serves one text box.
    /// </summary>
    private void SetPlaceholder(TextBox textBox, string placeholder) {
        PlaceholderHandler handler = new PlaceholderHandler();
        handler.Owner = this;
        handler.TextBox = textBox;
        placeholderText = placeholder;
        placeholderActive = true;
        handler.TextBox.Tag = placeholder;
        handler.TextBox.ForeColor = Color.Gray;
        handler.TextBox.Text = placeholder;
        handler.TextBox.GotFocus += new EventHandler(handler.OnPlaceholderGotFocus);
        handler.TextBox.LostFocus += new EventHandler(handler.OnPlaceholderLostFocus);
    }

    /// <summary>
    /// A snapshot of the buffer when the form opens; later entries arrive through the listener.
    /// </summary>
    private void LoadEntries() {
        LogBuffer.LogEntry[] entries = LogBuffer.GetEntries();
        allEntries.Clear();
        allEntries.AddRange(entries);
    }

    private void SubscribeToLog() {
        logListener = new Action<LogBuffer.LogEntry>(OnLogEntry);
        LogBuffer.AddLogListener(logListener);
    }

    /// <summary>
    /// Adds one live entry without a full rebuild. The entry is always stored, but it reaches
    /// filteredEntries and the list only if it passes the current filter and search.
    /// </summary>
    private void AddEntry(LogBuffer.LogEntry entry) {
        if (IsDisposed)
            return;
        if (!initialized || logListBox == null) {
            return;
        }
        allEntries.Add(entry);
        // Each collection drops its own oldest item once it passes 1024, so the 1025th entry
        // evicts allEntries[0].
        if (allEntries.Count > 1024)
            allEntries.RemoveAt(0);
        if (MatchesFilter(entry)) {
            filteredEntries.Add(entry);
            if (filteredEntries.Count > 1024)
                filteredEntries.RemoveAt(0);
            // BeginUpdate and EndUpdate hold off repainting during the add and trim. The finally
            // block restores painting and clears updatingList even if Items throws.
            updatingList = true;
            logListBox.BeginUpdate();
            try {
                logListBox.Items.Add(entry);
                if (logListBox.Items.Count > 1024)
                    logListBox.Items.RemoveAt(0);
            } finally { logListBox.EndUpdate(); updatingList = false; }
            // Follows the new row only while the user is at the bottom; otherwise their scroll
            // position is kept.
            if (autoScroll)
                ScrollToBottom();
        }
    }

    /// <summary>
    /// Removing the listener stops LogBuffer from calling OnLogEntry on a closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        if (logListener != null) {
            LogBuffer.RemoveLogListener(logListener);
            logListener = null;
        }
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Once the window is visible, the list is repainted and scrolled again if following; any
    /// exception is ignored.
    /// </summary>
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        try {
            if (logListBox != null) {
                logListBox.Invalidate();
                logListBox.Update();
                if (autoScroll)
                    ScrollToBottom();
            }
        } catch {
        }
    }

    /// <summary>
    /// Checks the level first, then the search. All, and any other value, passes every level, while
    /// Info, Warning and Error each need that exact level. With searchText "tls", the message "TLS
    /// handshake" passes because case is ignored; a null message fails any non-empty search.
    /// </summary>
    private bool MatchesFilter(LogBuffer.LogEntry entry) {
        switch (currentFilter) {
            case LogFilter.Info:
                if (entry.Level != LogType.Info)
                    return false;
                break;
            case LogFilter.Warning:
                if (entry.Level != LogType.Warning)
                    return false;
                break;
            case LogFilter.Error:
                if (entry.Level != LogType.Error)
                    return false;
                break;
        }
        if (!string.IsNullOrEmpty(searchText)) {
            if (entry.Message == null)
                return false;
            if (entry.Message.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds everything: refilters all of allEntries, replaces the list items in one AddRange,
    /// then repaints and scrolls if following.
    /// </summary>
    private void RefreshList() {
        if (!initialized || logListBox == null)
            return;
        filteredEntries.Clear();
        foreach (LogBuffer.LogEntry entry in allEntries) {
            if (MatchesFilter(entry))
                filteredEntries.Add(entry);
        }
        updatingList = true;
        logListBox.BeginUpdate();
        try {
            logListBox.Items.Clear();
            // The items are the LogEntry objects themselves; OnLogListDrawItem casts them back
            // when painting.
            logListBox.Items.AddRange(filteredEntries.Cast<object>().ToArray());
        } finally {
            logListBox.EndUpdate();
            updatingList = false;
        }
        try {
            logListBox.Invalidate();
            logListBox.Update();
        } catch {
        }
        if (autoScroll)
            ScrollToBottom();
    }

    /// <summary>
    /// Sets TopIndex to the last index, and any exception is ignored; an empty list is left as is.
    /// </summary>
    private void ScrollToBottom() {
        if (logListBox == null || logListBox.Items.Count == 0)
            return;
        try {
            logListBox.TopIndex = logListBox.Items.Count - 1;
        } catch {
        }
    }

    /// <summary>
    /// Works out whether the last item lies within the visible rows. A 400-pixel client with
    /// 20-pixel rows shows 20 rows, so with 100 items and TopIndex 80, 80+20-1 = 99 reaches the
    /// last index and autoScroll stays on; at TopIndex 70 it turns off.
    /// </summary>
    private void UpdateAutoScroll() {
        if (logListBox == null || logListBox.Items.Count == 0) {
            // An empty list counts as being at the bottom, so the first entries added are
            // followed.
            autoScroll = true;
            return;
        }
        try {
            int itemHeight = logListBox.ItemHeight;
            // Guards the division below against a zero row height.
            if (itemHeight <= 0)
                return;
            int num = Math.Max(1, logListBox.ClientSize.Height / itemHeight);
            bool flag = logListBox.TopIndex + num - 1 >= logListBox.Items.Count - 1;
            autoScroll = flag;
        } catch {
        }
    }

    /// <summary>
    /// Copies the filtered entries rather than allEntries, so the clipboard matches the current
    /// filter and search. Nothing is copied when the text is empty, and clipboard errors are
    /// ignored.
    /// </summary>
    private void CopyAll() {
        try {
            string text = FormatEntries(filteredEntries);
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text);
        } catch {
        }
    }

    /// <summary>
    /// With nothing selected this acts as CopyAll; otherwise it collects the selected rows that
    /// hold LogEntry objects and copies them.
    /// </summary>
    private void CopySelected() {
        try {
            if (logListBox == null || logListBox.SelectedIndices.Count == 0) {
                CopyAll();
                return;
            }
            List<LogBuffer.LogEntry> list = new List<LogBuffer.LogEntry>(logListBox.SelectedIndices.Count);
            foreach (int selectedIndex in logListBox.SelectedIndices) {
                // Checking the bounds and type skips a stale index or a non-entry item instead of
                // throwing.
                if (selectedIndex >= 0 && selectedIndex < logListBox.Items.Count && logListBox.Items[selectedIndex] is LogBuffer.LogEntry item)
                    list.Add(item);
            }
            string text = FormatEntries(list);
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text);
        } catch {
        }
    }

    /// <summary>
    /// Selects the rows one by one inside BeginUpdate so the list repaints once at the end, with
    /// updatingList set meanwhile.
    /// </summary>
    private void SelectAll() {
        if (logListBox == null || logListBox.Items.Count == 0)
            return;
        try {
            updatingList = true;
            logListBox.BeginUpdate();
            for (int i = 0; i < logListBox.Items.Count; i++)
                logListBox.SetSelected(i, true);
        } catch {
        } finally {
            try {
                logListBox.EndUpdate();
            } catch {
            }
            updatingList = false;
        }
    }

    /// <summary>
    /// Writes one line per non-null entry: time, separator, level text, separator, then the
    /// message, with a null message written as empty. The capacity assumes 80 characters per entry,
    /// so 10 entries start at 800.
    /// </summary>
    private static string FormatEntries(IList<LogBuffer.LogEntry> entries) {
        if (entries == null || entries.Count == 0)
            return string.Empty;
        StringBuilder builder = new StringBuilder(entries.Count * 80);
        foreach (LogBuffer.LogEntry item in entries) {
            if (item != null) {
                // Uses the same time format as the list's time column.
                builder.Append(item.Time.ToString(StringDecoder2.ResolveString(1901958995)));
                builder.Append(StringDecoder2.ResolveString(1901959020));
                builder.Append(GetLevelText(item.Level));
                builder.Append(StringDecoder2.ResolveString(1901978507));
                builder.AppendLine(item.Message ?? string.Empty);
            }
        }
        return builder.ToString();
    }

    private void OnListKeyDown(object sender, KeyEventArgs e) {
        if (e.Control && e.KeyCode == Keys.C) {
            CopySelected();
            // SuppressKeyPress also marks the key as handled and keeps the list box from acting on
            // it.
            e.Handled = e.SuppressKeyPress = true;
        } else if (e.Control && e.KeyCode == Keys.A) {
            SelectAll();
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Builds a two-item menu attached to the list; its handlers call back into CopySelected and
    /// SelectAll.
    /// </summary>
    private void CreateContextMenu() {
        LogContextMenu menu = new LogContextMenu();
        menu.Owner = this;
        if (logListBox == null)
            return;
        ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
        contextMenuStrip.Font = new Font(StringDecoder2.ResolveString(1901974888), 9f);
        menu.CopyMenuItem = new ToolStripMenuItem(TextResources2.GetText(StringDecoder2.ResolveString(1901959067)));
        // This is display text only; the keys themselves are handled in OnListKeyDown.
        menu.CopyMenuItem.ShortcutKeyDisplayString = StringDecoder2.ResolveString(1901959035);
        menu.CopyMenuItem.Click += new EventHandler(menu.OnCopyClicked);
        menu.SelectAllMenuItem = new ToolStripMenuItem(TextResources2.GetText(StringDecoder2.ResolveString(1901959030)));
        menu.SelectAllMenuItem.ShortcutKeyDisplayString = StringDecoder2.ResolveString(1901958300);
        menu.SelectAllMenuItem.Click += new EventHandler(menu.OnSelectAllClicked);
        contextMenuStrip.Items.Add(menu.CopyMenuItem);
        contextMenuStrip.Items.Add(menu.SelectAllMenuItem);
        contextMenuStrip.Opening += new CancelEventHandler(menu.OnMenuOpening);
        logListBox.ContextMenuStrip = contextMenuStrip;
    }

    /// <summary>
    /// The three known levels get fixed text, and any other value prints its enum name.
    /// </summary>
    private static string GetLevelText(LogType level) {
        switch (level) {
            case LogType.Info:
                return StringDecoder2.ResolveString(1901958319);
            case LogType.Warning:
                return StringDecoder2.ResolveString(1901958308);
            case LogType.Error:
                return StringDecoder2.ResolveString(1901958321);
            default:
                return level.ToString();
        }
    }

    /// <summary>
    /// Paints one row in three columns: time, level and message. At scale 1, with row X 0 and width
    /// 600, the time starts at 8 and is 60 wide, the level starts at 72 and is 40 wide, and the
    /// message starts at 116 with width 600-116-8 = 476, cut short with an ellipsis.
    /// </summary>
    private void OnLogListDrawItem(object sender, DrawItemEventArgs e) {
        // Negative or out-of-range indices, and items that are not LogEntry objects, are not
        // painted.
        if (e.Index < 0 || e.Index >= logListBox.Items.Count || !(logListBox.Items[e.Index] is LogBuffer.LogEntry item)) {
            return;
        }
        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Selected rows get a light blue fill; other rows get the list background.
        using (SolidBrush backgroundBrush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(190, 220, 250) : ListBackgroundColor)) {
            e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
        }
        Rectangle bounds = e.Bounds;
        int num = ScaleValue(8);
        int num2 = bounds.X + num;
        bounds = e.Bounds;
        int y = bounds.Y;
        bounds = e.Bounds;
        int height = bounds.Height;
        using (SolidBrush brush = new SolidBrush(MutedTextColor)) {
            e.Graphics.DrawString(item.Time.ToString(StringDecoder2.ResolveString(1901958995)), ListSmallFont, brush, new RectangleF(num2, y, ScaleValue(60), height), new StringFormat {
                LineAlignment = StringAlignment.Center
            });
        }
        num2 += ScaleValue(64);
        string levelText = GetLevelText(item.Level);
        LogType logType = item.Level;
        // Level label colour: Warning and Error use their status colours, and other levels use the
        // muted colour.
        Color levelColor;
        switch (logType) {
            case LogType.Warning:
                levelColor = WarningColor;
                break;
            case LogType.Error:
                levelColor = ErrorColor;
                break;
            default:
                levelColor = MutedTextColor;
                break;
        }
        using (SolidBrush levelBrush = new SolidBrush(levelColor)) {
            e.Graphics.DrawString(levelText, ListSmallFont, levelBrush, new RectangleF(num2, y, ScaleValue(40), height), new StringFormat {
                LineAlignment = StringAlignment.Center
            });
        }
        num2 += ScaleValue(44);
        logType = item.Level;
        // Message colour follows the same rule, except that other levels use the normal message
        // colour, so only Warning and Error rows stand out.
        Color color;
        switch (logType) {
            case LogType.Warning:
                color = WarningColor;
                break;
            case LogType.Error:
                color = ErrorColor;
                break;
            default:
                color = MessageTextColor;
                break;
        }
        using (SolidBrush brush2 = new SolidBrush(color)) {
            e.Graphics.DrawString(item.Message ?? string.Empty, ListFont, brush2, new RectangleF(num2, y, e.Bounds.Width - num2 - num, height), new StringFormat {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            });
        }
    }

    /// <summary>
    /// Runs on every text change, including the placeholder swaps made by the focus handlers. The
    /// hint counts as an empty search, and typed text is trimmed before RefreshList.
    /// </summary>
    private void OnSearchTextChanged(object sender, EventArgs e) {
        if (placeholderActive)
            searchText = string.Empty;
        else
            searchText = (searchTextBox.Text ?? string.Empty).Trim();
        RefreshList();
    }

    /// <summary>
    /// Skipped while code is changing the list.
    /// </summary>
    private void OnListMouseWheel(object sender, MouseEventArgs e) {
        if (!updatingList) {
            UpdateAutoScroll();
        }
    }

    /// <summary>
    /// BeginInvoke defers the call so UpdateAutoScroll reads TopIndex after the list has handled
    /// the key and moved.
    /// </summary>
    private void OnListNavigationKeyDown(object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) {
            BeginInvoke(new MethodInvoker(UpdateAutoScroll));
        }
    }

    private void OnCopyAllClick(object sender, EventArgs e) {
        CopyAll();
    }

    private void OnCloseClick(object sender, EventArgs e) {
        Close();
    }

    private void OnBottomPanelResize(object sender, EventArgs e) {
        LayoutBottomButtons();
    }

    /// <summary>
    /// LogBuffer may call this from another thread. It marshals to the UI thread through
    /// BeginInvoke when needed and otherwise adds the entry directly.
    /// </summary>
    private void OnLogEntry(LogBuffer.LogEntry entry) {
        LogEntryDispatcher dispatcher = new LogEntryDispatcher();
        dispatcher.Owner = this;
        dispatcher.Entry = entry;
        // Entries that arrive before the window handle exists, or after disposal, are dropped,
        // since BeginInvoke needs a live handle.
        if (IsDisposed || !IsHandleCreated) {
            return;
        }
        // Any exception from marshalling, such as the handle going away after the check above, is
        // ignored.
        try {
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(dispatcher.AddEntryOnUiThread));
            else
                AddEntry(dispatcher.Entry);
        } catch {
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Phần dựng giao diện (khung UI + các control) của hộp thoại chọn ứng dụng đi qua VPN.
/// </summary>
public sealed partial class SplitTunnelForm
{
    // ---------------------------------------------------------
    // Bảng màu của hộp thoại.
    // ---------------------------------------------------------
    private static readonly Color _clrText    = Color.FromArgb(30, 40, 35);      // tiêu đề, nhãn
    private static readonly Color _clrSubtitle = Color.FromArgb(120, 130, 125);  // phụ đề, ghi chú
    private static readonly Color _clrContentBg = Color.FromArgb(250, 251, 250);  // nền vùng nội dung
    private static readonly Color _clrBorderSoft = Color.FromArgb(225, 232, 228);  // viền trên footer
    private static readonly Color _clrAccent  = Color.FromArgb(44, 143, 71);      // nút chính
    private static readonly Color _clrAccentHover = Color.FromArgb(52, 160, 82);   // nút chính: hover
    private static readonly Color _clrAccentDown  = Color.FromArgb(38, 124, 62);   // nút chính: nhấn
    private static readonly Color _clrSecBg    = Color.FromArgb(232, 238, 234);      // nút phụ: nền
    private static readonly Color _clrSecHover  = Color.FromArgb(220, 226, 222);     // nút phụ: hover
    private static readonly Color _clrSecText    = Color.FromArgb(60, 70, 65);        // nút phụ: chữ

    private void InitializeUI()
    {
        this.Text = StringDecoder2.ResolveString(1901959370);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f);
        FormClosing += OnDialogClosing;
    }

    private void DetectSystemDpiScale()
    {
        if (_dpiScale > 0f)
            return;

        try
        {
            using (Graphics graphics = this.CreateGraphics())
            {
                // 96 là điểm gốc biểu diễn 100%, 120 DPI Windows (125%), 144 (150%).
                float dx = graphics.DpiX;
                if (dx < 48f) dx = 96f;
                _dpiScale = dx / 96f;
            }
        }
        catch
        {
            _dpiScale = 1f;
        }
    }

    /// <summary>
    /// Chỉ nhân kích thước khung & khoảng cách theo tỉ lệ DPI (không nhân Font).
    /// </summary>
    private int ScaleDpi(int points)
    {
        if (_dpiScale <= 0f)
            DetectSystemDpiScale();
        return ( int ) Math.Round(points * _dpiScale);
    }

    // ==============================================================
    // Tiêu đề, footer và vùng nội dung.
    // ==============================================================
    private void BuildLayout()
    {
        int padX = ScaleDpi(20);
        int contentWidth = ClientSize.Width;
        int clientHeight = ClientSize.Height;

        _lblHeader = new Label
        {
            AutoSize = false,
            Location = new Point(padX, ScaleDpi(16)),
            Size = new Size(contentWidth - padX * 2, ScaleDpi(28)),
            Font = new Font(StringDecoder2.ResolveString(1901974888), 12f, FontStyle.Bold),
            ForeColor = _clrText,
            Text = StringDecoder2.ResolveString(1901959370),
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_lblHeader);

        _lblSubtitle = new Label
        {
            AutoSize = false,
            Location = new Point(padX, _lblHeader.Bottom + ScaleDpi(2)),
            Size = new Size(contentWidth - padX * 2, ScaleDpi(20)),
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9f),
            ForeColor = _clrSubtitle,
            Text = StringDecoder2.ResolveString(1901959419),
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_lblSubtitle);

        int footerHeight = ScaleDpi(64);
        _footerButtonsPanel = new Panel
        {
            Location = new Point(0, clientHeight - footerHeight),
            Size = new Size(contentWidth, footerHeight),
            BackColor = Color.White,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _footerButtonsPanel.Paint += OnFooterPanelPaint;
        Controls.Add(_footerButtonsPanel);
        BuildFooterButtons();
        _footerButtonsPanel.Resize += OnLayoutChanged;

        int contentTop = _lblSubtitle.Bottom + ScaleDpi(8);
        _contentPanel = new Panel
        {
            Location = new Point(padX, contentTop),
            Size = new Size(contentWidth - padX * 2, _footerButtonsPanel.Top - contentTop - ScaleDpi(8)),
            AutoScroll = true,
            BorderStyle = BorderStyle.None,
            BackColor = _clrContentBg,
            Padding = new Padding(ScaleDpi(14)),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_contentPanel);
        BuildContentArea();
    }

    // ==============================================================
    // Các nút ở footer.
    // ==============================================================
    private void BuildFooterButtons()
    {
        int buttonHeight = ScaleDpi(34);

        _btnAdd    = CreateAccent   (StringDecoder2.ResolveString(1901961091), ScaleDpi(150), buttonHeight);
        _btnAdd.Click += OnAddClick;

        _btnAddDir = CreateAccent   (StringDecoder2.ResolveString(1901961124), ScaleDpi(140), buttonHeight);
        _btnAddDir.Click += OnAddDirClick;

        _btnRemove = CreateSecondary(StringDecoder2.ResolveString(1901961177),  ScaleDpi(96), buttonHeight);
        _btnRemove.Click += OnRemoveClick;

        _btnClose  = CreateAccent   (StringDecoder2.ResolveString(1901961175), ScaleDpi(110), buttonHeight);
        _btnClose.Click += OnCancelClick;

        _footerButtonsPanel.Controls.Add(_btnAdd);
        _footerButtonsPanel.Controls.Add(_btnAddDir);
        _footerButtonsPanel.Controls.Add(_btnRemove);
        _footerButtonsPanel.Controls.Add(_btnClose);

        // Căn vị trí sẵn để lần vẽ đầu không chạy chồng lên nhau
        // khi vẫn chưa có sự kiện Resize lan đến.
        RepositionFooterButtons();
    }

    /// <summary>
    /// Tạo nút chính (nền xanh, chữ trắng).
    /// </summary>
    private Button CreateAccent(string caption, int width, int height)
    {
        return new Button
        {
            Text = caption,
            Width = width, Height = height,
            FlatStyle = FlatStyle.Flat,
            BackColor = _clrAccent,
            ForeColor = Color.White,
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseCompatibleTextRendering = false,
            FlatAppearance =
            {
                BorderSize = 0,
                MouseOverBackColor = _clrAccentHover,
                MouseDownBackColor = _clrAccentDown
            }
        };
    }

    private Button CreateSecondary(string caption, int width, int height)
    {
        return new Button
        {
            Text = caption,
            Width = width, Height = height,
            FlatStyle = FlatStyle.Flat,
            BackColor = _clrSecBg,
            ForeColor = _clrSecText,
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseCompatibleTextRendering = false,
            FlatAppearance =
            {
                BorderSize = 0,
                MouseOverBackColor = _clrSecHover
            }
        };
    }

    /// <summary>
    /// Xếp 4 nút trong footer: Add, Add directory, Remove bên trái; Close bên phải,
    /// căn giữa theo chiều dọc.
    /// </summary>
    private void RepositionFooterButtons()
    {
        if (_footerButtonsPanel == null || _btnAdd == null)
            return;

        int leftPad  = ScaleDpi(20);
        int gap      = ScaleDpi(10);
        int panelWidth  = _footerButtonsPanel.Width;

        int rowY = ( _footerButtonsPanel.Height - _btnAdd.Height ) / 2;

        _btnAdd.Location    = new Point(leftPad, rowY);
        _btnAddDir.Location = new Point(_btnAdd.Right + gap, rowY);
        _btnRemove.Location = new Point(_btnAddDir.Right + gap, rowY);
        _btnClose.Location  = new Point(panelWidth - _btnClose.Width - leftPad, rowY);
    }

    // ==============================================================
    // Phần giữa: chế độ, ứng dụng có sẵn, ứng dụng tuỳ chỉnh.
    // ==============================================================
    private void BuildContentArea()
    {
        int contentWidth = _contentPanel.ClientSize.Width - _contentPanel.Padding.Horizontal;

        // ---------- Nhóm chế độ (radio) ----------
        _lblModeHeader = CreateGroupHeader(StringDecoder2.ResolveString(1901959260), 0);
        _contentPanel.Controls.Add(_lblModeHeader);

        int modeY = _lblModeHeader.Bottom + ScaleDpi(6);
        _rdoModeNormal = CreateRadio(StringDecoder2.ResolveString(1901959265),      ScaleDpi(2), modeY + 0);
        _rdoModeBlack  = CreateRadio(StringDecoder2.ResolveString(1901959646),       ScaleDpi(2), modeY + ScaleDpi(22));
        _rdoModeWhite  = CreateRadio(StringDecoder2.ResolveString(1901959459),       ScaleDpi(2), modeY + ScaleDpi(44));
        _contentPanel.Controls.Add(_rdoModeNormal);
        _contentPanel.Controls.Add(_rdoModeBlack);
        _contentPanel.Controls.Add(_rdoModeWhite);

        _rdoModeNormal.CheckedChanged += OnModeChanged;
        _rdoModeBlack.CheckedChanged  += OnModeChanged;
        _rdoModeWhite.CheckedChanged  += OnModeChanged;

        // ---------- Nhóm ứng dụng có sẵn (CheckedListBox) ----------
        int bypassY = _rdoModeWhite.Bottom + ScaleDpi(14);
        _lblBypassHeader = CreateGroupHeader(StringDecoder2.ResolveString(1901960858), bypassY);
        _contentPanel.Controls.Add(_lblBypassHeader);

        _clbBypassItems = new CheckedListBox
        {
            Location = new Point(ScaleDpi(2), _lblBypassHeader.Bottom + ScaleDpi(6)),
            Size = new Size(contentWidth - ScaleDpi(4), ScaleDpi(116)),
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f),
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        foreach (AppProfile definition in RegionCatalog.Regions)
        {
            _clbBypassItems.Items.Add(definition, false);
        }
        _clbBypassItems.ItemCheck += OnBypassItemCheck;
        _contentPanel.Controls.Add(_clbBypassItems);

        // ---------- Nhóm tuỳ chỉnh khác (ListBox + ghi chú) ----------
        {
            int customY = _clbBypassItems.Bottom + ScaleDpi(14);
            _lblCustomHeader = CreateGroupHeader(StringDecoder2.ResolveString(1901960907), customY);
            _contentPanel.Controls.Add(_lblCustomHeader);

            _lstCustomEntries = new ListBox
            {
                Location = new Point(ScaleDpi(2), _lblCustomHeader.Bottom + ScaleDpi(6)),
                Size = new Size(contentWidth - ScaleDpi(4), ScaleDpi(116)),
                Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f),
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                SelectionMode = SelectionMode.MultiExtended,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _lstCustomEntries.KeyDown +=OnCustomListKeyDown;
            _contentPanel.Controls.Add(_lstCustomEntries);

            _lblCustomNote = new Label
            {
                Location = new Point(ScaleDpi(2), _lstCustomEntries.Bottom + ScaleDpi(4)),
                Size = new Size(contentWidth - ScaleDpi(4), ScaleDpi(18)),
                Font = new Font(StringDecoder2.ResolveString(1901974888), 8.25f),
                ForeColor = Color.FromArgb(120, 130, 125),
                Text = StringDecoder2.ResolveString(1901960932),
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _contentPanel.Controls.Add(_lblCustomNote);
        }
    }

    private Label CreateGroupHeader(string caption, int top)
    {
        Label lbl = new Label
        {
            AutoSize = false,
            Location = new Point(ScaleDpi(2), top),
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 40, 35),
            Text = caption,
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Size contentSize = _contentPanel.ClientSize;
        int contentWidth = contentSize.Width - _contentPanel.Padding.Horizontal;
        lbl.Size = new Size(contentWidth - ScaleDpi(4), ScaleDpi(20));
        return lbl;
    }

    private RadioButton CreateRadio(string caption, int left, int top)
    {
        return new RadioButton
        {
            Text = caption,
            Location = new Point(left, top),
            AutoSize = true,
            Font = new Font(StringDecoder2.ResolveString(1901974888), 9.5f),
            ForeColor = Color.FromArgb(30, 40, 35)
        };
    }
}

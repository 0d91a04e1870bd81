using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Hộp thoại chọn ứng dụng đi qua VPN.
///   * Radio chế độ định tuyến: lưu ngay khi chọn (xem OnModeChanged).
///   * Ứng dụng có sẵn (CheckedListBox): tick/bỏ tick lưu ngay vào danh sách (xem OnBypassItemCheck).
///   * Tuỳ chỉnh khác (ListBox): Add / Add directory / Remove trên cùng danh sách lưu.
/// Khi đóng form, nếu cấu hình đã đổi và VPN đang kết nối thì nhắc người dùng (xem OnDialogClosing).
/// </summary>
public sealed partial class SplitTunnelForm : Form
{
    // ------------------------------------------------------------
    // Các control (gán khi dựng giao diện).
    // ------------------------------------------------------------
    private Label _lblHeader;
    private Label _lblSubtitle;
    private Panel _contentPanel;
    private Panel _footerButtonsPanel;

    private Label _lblModeHeader;
    private RadioButton _rdoModeNormal;
    private RadioButton _rdoModeBlack;
    private RadioButton _rdoModeWhite;

    private Label _lblBypassHeader;
    private CheckedListBox _clbBypassItems;

    /// <summary>
    /// Cụm tuỳ chỉnh khác (Header + ListBox + Note).
    /// </summary>
    private Label _lblCustomHeader;
    private ListBox _lstCustomEntries;
    private Label _lblCustomNote;

    private Button _btnAdd;
    private Button _btnAddDir;
    private Button _btnRemove;
    private Button _btnClose;

    private readonly MainForm _client;

    // Tỉ lệ DPI hiện tại của Windows (DpiX / 96), dùng bởi ScaleDpi().
    private float _dpiScale = 0f;

    // ----- Cờ thay đổi & ảnh chụp cấu hình lúc mở hộp thoại (dùng ở OnDialogClosing) -----
    private bool _changed = false;
    private int _snapBypassMode;
    private int _snapCustomCount;

    /// <summary>
    /// Khởi tạo hộp thoại.
    /// </summary>
    public SplitTunnelForm(MainForm client)
    {
        _client = client;

        InitializeUI();
        // The DPI scale must be known before any ScaleDpi() call, because the sizes below and every
        // layout step are scaled by it.
        DetectSystemDpiScale();

        // ClientSize is set before BuildLayout because the header, footer and content panel take
        // their widths and positions from it.
        this.ClientSize = new Size(ScaleDpi(580), ScaleDpi(560));
        this.MinimumSize = new Size(ScaleDpi(460), ScaleDpi(440));

        BuildLayout();
        // LoadModel runs last because it sets radios and list items, so every control must already
        // exist.
        LoadModel();
    }

    // ------------------------------------------------------------
    // Nạp trạng thái từ cấu hình.
    // ------------------------------------------------------------
    private bool _suppressSafetyEvents = false;

    private void LoadModel()
    {
        // While set, OnModeChanged and OnBypassItemCheck return early, so showing the stored state
        // saves nothing.
        _suppressSafetyEvents = true;
        try
        {
            int mode = ReadProtectionMode();
            _rdoModeNormal.Checked = (mode == 0);
            _rdoModeBlack.Checked  = (mode == 1);
            _rdoModeWhite.Checked  = (mode == 2);

            RefreshBypassCheckLists();
            SetBypassPanelEnabled();

            // The snapshot holds stored values, so OnDialogClosing compares against what was saved
            // when the dialog opened.
            _snapBypassMode = mode;
            _snapCustomCount = ReadCustomEntries().Count;

            // Ẩn chế độ thứ ba khi chưa có lần kết nối nào; nếu đang chọn thì trả về chế độ thường.
            try
            {
                // If the connect count cannot be read, the third mode stays visible with whatever
                // check it was given above.
                if (AppSettings.GetInstance().GetConnectCount() == 0)
                {
                    _rdoModeWhite.Visible = false;
                    if (_rdoModeWhite.Checked)
                    {
                        _rdoModeWhite.Checked = false;
                        _rdoModeNormal.Checked = true;
                        // The stored mode is reset as well, so settings and radios agree, and the
                        // snapshot follows so this reset is not seen as a change.
                        try { AppSettings.GetInstance().SetRoutingMode(0); } catch { }
                        _snapBypassMode = 0;
                    }
                }
                else
                {
                    _rdoModeWhite.Visible = true;
                }
            }
            catch
            {
            }
        }
        finally
        {
            _suppressSafetyEvents = false;
        }

        // Cleared after loading so nothing done here counts as a user change.
        _changed = false;
    }

    private void RefreshBypassCheckLists()
    {
        List<ServerProfile> entries = ReadCustomEntries();
        RefreshBypassChecks(entries);
        ReloadCustomListBox(entries);
    }

    /// <summary>
    /// Đánh dấu các ứng dụng có sẵn đang nằm trong danh sách lưu.
    /// </summary>
    private void RefreshBypassChecks(List<ServerProfile> entries)
    {
        // Only built-in entries drive the ticks; custom entries go to the ListBox instead.
        HashSet<string> builtInIds = new HashSet<string>(entries
            .Where(RegionCatalog.IsBuiltIn)
            .Select(delegate ( ServerProfile entry ) { return entry.id; }));

        _suppressSafetyEvents = true;
        try
        {
            for (int index = 0; index < _clbBypassItems.Items.Count; index++)
            {
                AppProfile def = _clbBypassItems.Items[index] as AppProfile;
                if (def == null)
                    continue;

                bool isChecked = builtInIds.Contains(def.Id);
                // SetItemChecked runs only when the state differs, and under suppression, so no
                // save is triggered.
                if (_clbBypassItems.GetItemChecked(index) != isChecked)
                    _clbBypassItems.SetItemChecked(index, isChecked);
            }
        }
        finally
        {
            _suppressSafetyEvents = false;
        }
    }

    private void ReloadCustomListBox(List<ServerProfile> entries)
    {
        _lstCustomEntries.BeginUpdate();
        try
        {
            _lstCustomEntries.Items.Clear();
            foreach (ServerProfile entry in entries.Where(RegionCatalog.IsCustom))
            {
                _lstCustomEntries.Items.Add(entry);
            }
        }
        finally
        {
            _lstCustomEntries.EndUpdate();
        }
    }

    /// <summary>
    /// Ở chế độ thường, danh sách ứng dụng và các nút Add/Remove bị khoá.
    /// </summary>
    private void SetBypassPanelEnabled()
    {
        // Modes 1 and 2 allow editing; mode 0 locks it.
        bool enabled = !_rdoModeNormal.Checked;
        _clbBypassItems.Enabled = enabled;
        _lstCustomEntries.Enabled = enabled;
        _btnAdd.Enabled = enabled;
        _btnRemove.Enabled = enabled;
    }

    /// <summary>
    /// Đọc chế độ định tuyến hiện tại.
    /// </summary>
    private static int ReadProtectionMode()
    {
        // Mode 0 is the fallback when settings cannot be read.
        try { return AppSettings.GetInstance().GetRoutingMode(); }
        catch { return 0; }
    }

    /// <summary>
    /// Danh sách ứng dụng đã lưu (không bao giờ trả về null).
    /// </summary>
    private static List<ServerProfile> ReadCustomEntries()
    {
        try
        {
            List<ServerProfile> list = AppSettings.GetInstance().GetRoutingApps();
            // Null or a failure gives an empty list, so callers can read Count directly.
            return list ?? new List<ServerProfile>();
        }
        catch
        {
            return new List<ServerProfile>();
        }
    }

    /// <summary>
    /// VPN có đang kết nối không.
    /// </summary>
    private static bool IsVpnConnected()
    {
        // Any failure counts as not connected, so closing then shows no reminder.
        try { return ProgramHelpers.GetConnectionState() == OpenVPNUtils.States.VPNConnectionState.Connected; }
        catch { return false; }
    }
}

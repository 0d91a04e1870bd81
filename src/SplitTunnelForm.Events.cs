/*
 * Event handlers that write each user action straight into the routing settings. Mode radios store
 * a number, built-in app ticks add or remove a profile by id, and Add, Add directory and Remove
 * rewrite the saved app list and reload the custom ListBox from it. Every handler that saves sets
 * _changed. On closing, that flag, the VPN state and the snapshot from LoadModel decide whether to
 * show a notice. Handlers fired while LoadModel or RefreshBypassChecks set controls are ignored
 * through _suppressSafetyEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Các phương thức xử lý sự kiện của hộp thoại chọn ứng dụng đi qua VPN: chuyển
/// chế độ (radio), bật/tắt ứng dụng có sẵn, thêm/xoá mục tuỳ chỉnh và đóng hộp thoại.
/// </summary>
public sealed partial class SplitTunnelForm
{
    // ------------------------------------------------------------
    // Đổi chế độ định tuyến.
    // ------------------------------------------------------------
    private void OnModeChanged(object sender, EventArgs e)
    {
        // LoadModel and RefreshBypassChecks raise this flag while they set radios in code, so
        // loading saved state does not write it back or mark the dialog changed.
        if (_suppressSafetyEvents)
            return;
        RadioButton rb = sender as RadioButton;
        // CheckedChanged fires for the radio being cleared as well as the one being set. Only the
        // newly checked one passes here, so one switch saves once.
        if (rb == null || !rb.Checked)
            return;

        // Mode numbering is 0 normal, 1 for _rdoModeBlack, 2 for _rdoModeWhite, the same mapping
        // LoadModel uses to restore the radios.
        int value = 0;
        if (_rdoModeBlack.Checked) value = 1;
        else if (_rdoModeWhite.Checked) value = 2;

        // A failed save is swallowed. The panel state and _changed are still updated below.
        try { AppSettings.GetInstance().SetRoutingMode(value); } catch { }

        // Normal mode (0) disables both lists and the Add/Remove buttons.
        SetBypassPanelEnabled();

        _changed = true;
    }

    // ------------------------------------------------------------
    // Tick/bỏ tick ứng dụng có sẵn.
    // ------------------------------------------------------------
    private void OnBypassItemCheck(object sender, ItemCheckEventArgs e)
    {
        if (_suppressSafetyEvents)
            return;

        // ItemCheck is raised before the check state changes, so e.NewValue is the state the user
        // is asking for.
        AppProfile def = _clbBypassItems.Items[e.Index] as AppProfile;
        if (def == null)
            return;

        bool targetChecked = (e.NewValue == CheckState.Checked);

        try
        {
            UpdateCustomEntryChecked(def, targetChecked);
            _changed = true;
        }
        catch (Exception ex)
        {
            // Setting NewValue back to CurrentValue cancels the pending change, so the box stays
            // as it was when the save fails.
            e.NewValue = e.CurrentValue; // Revert visual state on failure.
            MessageBox.Show(StringDecoder2.ResolveString(1901961184) + ex.Message, StringDecoder2.ResolveString(1901981746), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Read-modify-write of the whole saved list. Ticking adds the profile only when no entry has
    /// its id, so repeated ticks never duplicate it. Unticking removes every entry with that id.
    /// </summary>
    private static void UpdateCustomEntryChecked(AppProfile def, bool targetChecked)
    {
        // A null list from settings is treated as empty, so the first tick starts a new list.
        List<ServerProfile> entries = AppSettings.GetInstance().GetRoutingApps() ?? new List<ServerProfile>();

        if (targetChecked)
        {
            if (!entries.Any(delegate ( ServerProfile e ) { return e != null && e.id == def.Id; }))
                entries.Add(def.ToProfile());
        }
        else
        {
            entries.RemoveAll(delegate ( ServerProfile e ) { return e != null && e.id == def.Id; });
        }

        AppSettings.GetInstance().SetRoutingApps(entries);
    }

    // ------------------------------------------------------------
    // Xử lý sự kiện mục tuỳ chỉnh: Add / Add directory / Remove.
    // ------------------------------------------------------------
    private void OnAddClick(object sender, EventArgs e)
    {
        using (OpenFileDialog ofd = new OpenFileDialog())
        {
            ofd.Title = StringDecoder2.ResolveString(1901960965);
            ofd.Filter = StringDecoder2.ResolveString(1901961060);
            ofd.Multiselect = true;
            ofd.InitialDirectory = StringDecoder2.ResolveString(1901974350);

            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;

            // All selected files go through the same path as Add directory.
            ApplyAddedEntries(ofd.FileNames);
        }
    }

    private void ApplyAddedEntries(string[] selectedPaths)
    {
        try
        {
            // Example: 5 paths requested, 3 appended, so skipped = 2 and the summary message shows
            // both counts. With 1 path requested and 0 added, the single-item message is shown
            // instead. Nothing is shown when every path is added.
            int requested = (selectedPaths != null) ? selectedPaths.Length : 0;
            int added = AppendCustomEntries(selectedPaths);
            int skipped = requested - added;

            if (added > 0)
            {
                // The ListBox is rebuilt from the saved list rather than patched, so it shows
                // exactly what was stored.
                ReloadCustomListBox(ReadCustomEntries());
                _changed = true;
            }

            if (skipped > 0 && requested > 1)
                MessageBox.Show(this, string.Format(StringDecoder2.ResolveString(1901960425), added, skipped), StringDecoder2.ResolveString(1901960282),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (skipped > 0 && requested == 1)
                MessageBox.Show(this, StringDecoder2.ResolveString(1901960298), StringDecoder2.ResolveString(1901960613),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringDecoder2.ResolveString(1901960628) + ex.Message, StringDecoder2.ResolveString(1901981746), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static int AppendCustomEntries(string[] selectedPaths)
    {
        if (selectedPaths == null || selectedPaths.Length == 0)
            return 0;

        // Duplicate checks run against this list, which also grows inside the loop. A path
        // repeated within one selection is therefore added only once.
        List<ServerProfile> entries = AppSettings.GetInstance().GetRoutingApps() ?? new List<ServerProfile>();

        int added = 0;
        for (int index = 0; index < selectedPaths.Length; index++)
        {
            ServerProfile entry = BuildCustomEntryFromFile(selectedPaths[index]);

            if (entry == null)
                continue;

            // Duplicates are matched by exe_path ignoring case, not by id, because each new entry
            // gets a fresh id.
            if (entries.Any(delegate ( ServerProfile e ) { return e != null && string.Equals(e.exe_path, entry.exe_path, StringComparison.OrdinalIgnoreCase); }))
                continue; // Skip duplicate entries.

            entries.Add(entry);
            added++;
        }

        // Settings are written only when something was appended, so an all-duplicate batch leaves
        // storage untouched.
        if (added > 0)
            AppSettings.GetInstance().SetRoutingApps(entries);

        return added;
    }

    /// <summary>
    /// Tạo mục tuỳ chỉnh từ một tệp: với lối tắt thì lấy đường dẫn đích,
    /// tên hiển thị là tên tệp không có phần mở rộng.
    /// </summary>
    private static ServerProfile BuildCustomEntryFromFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;

        string exePath = path;
        // Paths ending with this suffix are resolved through ReadShortcutTarget. The first
        // non-empty line becomes the target. Any failure keeps the original path.
        if (path.EndsWith(StringDecoder2.ResolveString(1901973671), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string[] lines = ProgramHelpers.ReadShortcutTarget(path);
                if (lines != null && lines.Length > 0 && !string.IsNullOrEmpty(lines[0]))
                    exePath = lines[0];
            }
            catch
            {
            }
        }

        string name = null;
        try { name = Path.GetFileNameWithoutExtension(exePath); } catch { }
        // If no file name can be taken, the display name falls back to the whole path.
        if (string.IsNullOrEmpty(name)) name = exePath;

        ServerProfile entry = new ServerProfile();
        // The id joins the current tick count, a separator and the first 8 characters of a new
        // GUID string, so two entries built in the same tick still differ.
        entry.id = DateTime.Now.Ticks + StringDecoder2.ResolveString(1901975329) + Guid.NewGuid().ToString(StringDecoder2.ResolveString(1901960687)).Substring(0, 8);
        entry.name = name;
        entry.exe_path = exePath;
        entry.paramter = string.Empty;
        // useradd marks the entry as user-added.
        entry.useradd = true;
        return entry;
    }

    /// <summary>
    /// Remove: chỉ xoá các mục đã chọn khỏi danh sách lưu, không đụng tới tệp trên đĩa.
    /// </summary>
    private void OnRemoveClick(object sender, EventArgs e)
    {
        // Only selected items that are ServerProfile instances are taken. An empty selection
        // returns before any prompt.
        List<ServerProfile> chosen = _lstCustomEntries.SelectedItems
            .Cast<object>()
            .OfType<ServerProfile>()
            .ToList();

        if (chosen.Count == 0)
            return;

        string prompt = (chosen.Count == 1)
                        ? string.Format(StringDecoder2.ResolveString(1901960512), chosen[0].name)
                        : string.Format(StringDecoder2.ResolveString(1901960679), chosen.Count);

        if (MessageBox.Show(this, prompt, StringDecoder2.ResolveString(1901953671), MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
            return;

        try
        {
            List<ServerProfile> entries = AppSettings.GetInstance().GetRoutingApps() ?? new List<ServerProfile>();
            // Removal matches saved entries by id, so an entry whose exe_path equals another's is
            // removed only if it was selected.
            HashSet<string> targetIds = new HashSet<string>(chosen.Select(delegate ( ServerProfile en ) { return en.id; }));

            entries.RemoveAll(delegate ( ServerProfile entry ) { return entry != null && targetIds.Contains(entry.id); });
            AppSettings.GetInstance().SetRoutingApps(entries);

            ReloadCustomListBox(ReadCustomEntries());
            _changed = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringDecoder2.ResolveString(1901953704) + ex.Message, StringDecoder2.ResolveString(1901981746), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Add directory: chọn thư mục, quét đệ quy các tệp khớp mẫu rồi
    /// chuyển danh sách tìm được cho ApplyAddedEntries (dùng lại đường Add).
    /// </summary>
    private void OnAddDirClick(object sender, EventArgs e)
    {
        using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
        {
            folderDialog.Description = StringDecoder2.ResolveString(1901953741);
            folderDialog.ShowNewFolderButton = false;

            if (folderDialog.ShowDialog(this) != DialogResult.OK)
                return;

            string folderPath = folderDialog.SelectedPath;
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return;

            string[] foundExePaths;
            try
            {
                // Recursive search from the chosen folder, using the pattern resolved from
                // StringDecoder2.
                foundExePaths = Directory.GetFiles(folderPath, StringDecoder2.ResolveString(1901953630), SearchOption.AllDirectories);
            }
            catch (UnauthorizedAccessException)
            {
                // Một thư mục con không đọc được làm hỏng cả lần quét đệ quy;
                // thử lại chỉ với thư mục đã chọn.
                try
                {
                    // The fallback result, possibly empty, continues to the checks below after the
                    // warning. Other errors stop the handler.
                    foundExePaths = Directory.GetFiles(folderPath, StringDecoder2.ResolveString(1901953630), SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    foundExePaths = new string[0];
                }

                MessageBox.Show(this, StringDecoder2.ResolveString(1901953642), StringDecoder2.ResolveString(1901954035),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringDecoder2.ResolveString(1901953796) + ex.Message, StringDecoder2.ResolveString(1901981746), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (foundExePaths == null || foundExePaths.Length == 0)
            {
                MessageBox.Show(this, StringDecoder2.ResolveString(1901953871), StringDecoder2.ResolveString(1901953194),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // More than 50 files needs confirmation. Button2 is the default, so pressing Enter
            // cancels the add.
            if (foundExePaths.Length > 50 &&
                MessageBox.Show(this, string.Format(StringDecoder2.ResolveString(1901953209), foundExePaths.Length), StringDecoder2.ResolveString(1901953671),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                return;
            }

            ApplyAddedEntries(foundExePaths);
        }
    }

    /// <summary>
    /// Key handling for the custom ListBox: Delete runs the same Remove
    /// confirmation as the Remove button; Ctrl+A selects every entry.
    /// </summary>
    private void OnCustomListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.A)
        {
            for (int index = 0; index < _lstCustomEntries.Items.Count; index++)
            {
                _lstCustomEntries.SetSelected(index, true);
            }

            e.Handled = true;
            // SuppressKeyPress stops the key from reaching the ListBox, so its own handling of
            // Ctrl+A or Delete does not run as well.
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Delete)
        {
            // Reuses the button handler, including its confirmation prompt and empty-selection
            // check.
            OnRemoveClick(sender, EventArgs.Empty);

            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    // ------------------------------------------------------------
    // Đóng hộp thoại: mọi lựa chọn đã được lưu ngay lúc bấm/tick. Nếu cấu hình
    // khác với lúc mở và VPN đang kết nối thì hiện thông báo nhắc người dùng.
    // ------------------------------------------------------------
    private void OnDialogClosing(object sender, FormClosingEventArgs e)
    {
        // Nothing saved this session, so no notice is needed.
        if (!_changed)
            return;
        if (!IsVpnConnected())
            return;

        int mode = ReadProtectionMode();
        // This counts all saved entries, built-in and custom, matching how _snapCustomCount was
        // taken in LoadModel.
        int entryCount = ReadCustomEntries().Count;

        // Only the mode and the total entry count are compared with the snapshot. If both match,
        // the notice is skipped. Closing is never cancelled either way.
        if (mode == _snapBypassMode && entryCount == _snapCustomCount) return;

        MessageBox.Show(this, StringDecoder2.ResolveString(1901953096), StringDecoder2.ResolveString(1901953533), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnLayoutChanged(object sender, EventArgs e)
    {
        // Keeps Close pinned to the right edge whenever the footer is resized.
        RepositionFooterButtons();
    }

    private void OnCancelClick(object sender, EventArgs e)
    {
        this.Close();
    }
}

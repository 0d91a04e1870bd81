/*
 * Backs IEntryStore with the per-slot item list in the AppSettings singleton. Any read or write
 * failure is swallowed.
 */
using System.Collections.Generic;

// lưu/nạp danh sách ứng dụng theo slot
sealed class ListStore : IEntryStore
{
    private readonly int _slot;

    public ListStore(int slot)
    {
        _slot = slot;
    }

    public List<ServerProfile> GetEntries()
    {
        try
        {
            // A null list or an exception both yield a fresh empty list, so callers never receive
            // null.
            return AppSettings.GetInstance().GetSlotAppItems(_slot) ?? new List<ServerProfile>();
        }
        catch
        {
            return new List<ServerProfile>();
        }
    }

    public void SetEntries(List<ServerProfile> entries)
    {
        try
        {
            // Save errors are ignored, so callers cannot detect a failed write.
            AppSettings.GetInstance().SetSlotAppItems(_slot, entries);
        }
        catch
        {
            // bỏ qua lỗi lưu
        }
    }

    public bool HasEntries()
    {
        return GetEntries().Count > 0;
    }
}

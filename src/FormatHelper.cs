using System;

internal static class FormatHelper
{
    // chuyển đổi định dạng byte 123456 thành 120.6 KB
    public static string FormatBytes(long bytes)
    {
        // Values below 1024 are shown as whole bytes, e.g. 512 → "512 B". Negative values also
        // land here.
        if (bytes < 1024L)
        {
            return bytes.ToString() + " B";
        }
        double num = bytes;
        string[] array = new string[]{"KB", "MB", "GB", "TB"};
        // For example, 5368709120 is divided three times to 5.0 → "5.0 GB". Division stops at TB,
        // so larger values stay in TB, e.g. "2048.0 TB".
        int num2 = -1;
        do
        {
            num /= 1024.0;
            num2++;
        }
        while (num >= 1024.0 && num2 < array.Length - 1);
        // F1 uses the current culture, so the decimal separator may be a comma.
        return num.ToString("F1") + " " + array[num2];
    }

    // Chuyển đổi dạng TimeSpan thành dạng string. Ví dụ: h:mm:ss hoặc mm:ss
    public static string FormatDuration(TimeSpan ts)
    {
        // Negative durations are clamped and show as "00:00".
        if (ts < TimeSpan.Zero)
        {
            ts = TimeSpan.Zero;
        }
        if (ts.TotalHours >= 1.0)
        {
            // Hours do not wrap at 24: 26 h 5 min 3 s gives "26:05:03".
            return ((int)ts.TotalHours).ToString() + ":" + ts.Minutes.ToString("D2") + ":" + ts.Seconds.ToString("D2");
        }
        return ts.Minutes.ToString("D2") + ":" + ts.Seconds.ToString("D2");
    }

    // Chuyển tốc độ byte/giây thành chuỗi. Ví dụ: 2048 -> 2.0 KB/s
    public static string FormatRate(double bytesPerSecond)
    {
        // Zero, negative values and NaN return an empty string, because the negated comparison is
        // also true for NaN. Fractions are truncated: 1023.9 → "1023 B/s".
        if (!(bytesPerSecond > 0.0))
        {
            return "";
        }
        return FormatBytes((long)bytesPerSecond) + "/s";
    }

    // Phương thức trả về giá trị String tương ứng với trạng thái
    public static string StatusText(ConnectionState3 state)
    {
        switch (state)
        {
            case ConnectionState3.Idle:
                return "DEBUG";
            case ConnectionState3.Connecting:
                return "ERROR";
            case ConnectionState3.Connected:
                return "INFO";
            case ConnectionState3.Disconnected:
                return "SUCCESS";
            case ConnectionState3.Failed:
                return "WARNING";
            case ConnectionState3.Cancelled:
                return "CONNECTION_ERROR";
            case ConnectionState3.TimedOut:
                return "CONNECTION_WARNING";
            default:
                return string.Empty;
        }
    }

    // Phương thức trả về giá trị String ngắn gọn tương ứng với trạng thái
    public static string ShortStatusText(ConnectionState3 state)
    {
        switch (state)
        {
            case ConnectionState3.Idle:
                return StringDecoder2.ResolveString(1902106512);
            case ConnectionState3.Connecting:
                return StringDecoder2.ResolveString(1902106512);
            case ConnectionState3.Connected:
                return StringDecoder2.ResolveString(1902106531);
            case ConnectionState3.Disconnected:
                return StringDecoder2.ResolveString(1902106570);
            case ConnectionState3.Failed:
                return StringDecoder2.ResolveString(1902106567);
            case ConnectionState3.Cancelled:
                return StringDecoder2.ResolveString(1901981746);
            case ConnectionState3.TimedOut:
                return "CONNECTION_WARNING";
            default:
                return string.Empty;
        }
    }

    // Phương thức trả về bool trạng thái đã kết thúc hay chưa
    public static bool IsTerminalStatus(ConnectionState3 state)
    {
        // Idle, Connecting and Connected are not terminal. Any other value not listed here also
        // returns false.
        switch (state)
        {
            case ConnectionState3.Disconnected:
            case ConnectionState3.Failed:
            case ConnectionState3.Cancelled:
            case ConnectionState3.TimedOut:
                return true;
            default:
                return false;
        }
    }
}

using System;

/// <summary>
/// Kiểm tra dòng log OpenVPN có chứa mẫu báo lỗi hay không
/// </summary>
internal static class LogMessageFilter
{
    public static bool ContainsPattern(string message)
    {
        // Null or empty lines never match; the match is a case-insensitive substring test.
        return !string.IsNullOrEmpty(message) && message.IndexOf(StringDecoder2.ResolveString(1901873827), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

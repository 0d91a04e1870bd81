/*
 * Maps disconnect error codes to a display record (title, message, recoverable flag) and
 * separately limits how often each code may be shown. ShouldNotify and GetErrorInfo share no state
 * and can be called in either order. ShouldNotify keeps a per-code timestamp table that lives for
 * the process and is guarded by one lock. GetErrorInfo is stateless and resolves every title and
 * message text through StringDecoder2 by numeric id.
 */
using System.Collections.Generic;

// ánh xạ nguyên nhân ngắt kết nối -> nội dung hiển thị
static class ErrorMapping
{
    /// <summary>
    /// Guards _lastShown, because a Dictionary is not safe for concurrent writers, so the check and
    /// the update in ShouldNotify happen as one step.
    /// </summary>
    private static readonly object _lock = new object();

    // chống hiển thị trùng lặp lỗi
    private static readonly Dictionary<ErrorCode, long> _lastShown
        = new Dictionary<ErrorCode, long>();

    /// <summary>Chống hiển thị cùng một lỗi trong 5 giây.</summary>
    public static bool ShouldNotify(ErrorCode code)
    {
        lock (_lock)
        {
            // Uptime milliseconds are used, so the window is not affected by wall-clock changes.
            long now = NtpClock.GetUptimeMilliseconds();
            // The first call for a code finds no entry and is allowed. If a code was shown at
            // 10000 ms, a call at 14999 ms gives 4999 < 5000 and is suppressed, while a call at
            // 15000 ms is allowed.
            if (_lastShown.TryGetValue(code, out long last) && now - last < 5000L)
            {
                return false;
            }
            // The timestamp is refreshed only when a notification is allowed. Suppressed calls
            // therefore do not extend the window, which always counts from the last time the code
            // was actually shown.
            _lastShown[code] = now;
            return true;
        }
    }

    // thông tin hiển thị
    public struct ErrorDisplay
    {
        public string Title;
        public string Message;
        public bool IsRecoverable;
    }

    // ánh xạ nguyên nhân -> nội dung hiển thị
    public static ErrorDisplay GetErrorInfo(ErrorCode code)
    {
        // Each case pairs a title id with a message id. Several Device cases reuse the same title
        // id and differ only in message, and the two multihop cases likewise share a title id.
        switch (code)
        {
            case ErrorCode.Device_Deleted:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901882921), true);
            case ErrorCode.Account_Expired:
                return Create(StringDecoder2.ResolveString(1901883296), StringDecoder2.ResolveString(1901883343), false);
            case ErrorCode.Account_QuotaExceeded:
                return Create(StringDecoder2.ResolveString(1901883226), StringDecoder2.ResolveString(1901883233), true);
            case ErrorCode.App_NeedUpgrade:
                return Create(StringDecoder2.ResolveString(1901941344), StringDecoder2.ResolveString(1901882394), false);
            case ErrorCode.Device_NonMultihop:
                return Create(StringDecoder2.ResolveString(1901882775), StringDecoder2.ResolveString(1901929850), false);
            case ErrorCode.MultiHop_NotEligible:
                return Create(StringDecoder2.ResolveString(1901882775), StringDecoder2.ResolveString(1901882784), false);
            case ErrorCode.Auth_GenericAuthError:
                return Create(StringDecoder2.ResolveString(1901882657), StringDecoder2.ResolveString(1901882698), true);
            case ErrorCode.SecurityViolation:
                return Create(StringDecoder2.ResolveString(1901875893), StringDecoder2.ResolveString(1901875928), true);
            case ErrorCode.Device_LimitExceeded:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875771), true);
            case ErrorCode.Device_Error401:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901876112), true);
            case ErrorCode.Device_Error404:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901876195), true);
            case ErrorCode.Device_Error405:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901876030), true);
            case ErrorCode.Device_Error407:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875337), true);
            case ErrorCode.Device_Error408:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875396), true);
            case ErrorCode.Device_Error409:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875223), true);
            case ErrorCode.Device_Error410:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875298), true);
            case ErrorCode.Device_Error411:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875645), true);
            case ErrorCode.Device_Error412:
                return Create(StringDecoder2.ResolveString(1901882880), StringDecoder2.ResolveString(1901875464), true);
            default:
                // Any code without its own case lands here and is marked recoverable. The message
                // is the resolved prefix, then code.ToString() (the enum member name, or its
                // number for an undefined value), then the resolved suffix.
                return Create(StringDecoder2.ResolveString(1901937109), StringDecoder2.ResolveString(1901875547) + code.ToString() + StringDecoder2.ResolveString(1901875582), true);
        }
    }

    /// <summary>
    /// Fills all three fields, so every ErrorDisplay returned by GetErrorInfo is fully set.
    /// </summary>
    private static ErrorDisplay Create(string title, string message, bool isRecoverable)
    {
        return new ErrorDisplay() { Title = title, Message = message, IsRecoverable = isRecoverable };
    }
}

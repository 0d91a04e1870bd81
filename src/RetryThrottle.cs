using System;

/// <summary>
/// Chống kết nối lại liên tục: trước khi thực hiện thì hỏi xem còn bị chặn không.
/// Mặc định thời gian chờ = 0 => không giới hạn.
/// </summary>
public sealed class RetryThrottle
{
    private readonly TimeSpan _cooldown;
    private DateTime _lastAttempt = DateTime.MinValue;

    public RetryThrottle(double cooldownSeconds)
    {
        // A zero or negative cooldown becomes zero, and then an acquire is never refused.
        _cooldown = TimeSpan.FromSeconds(cooldownSeconds <= 0 ? 0 : cooldownSeconds);
    }

    /// <summary>true nếu được phép kết nối (và đánh dấu đã dùng lượt đó). false => còn bị chặn.</summary>
    public bool TryAcquire(out int remainingSeconds)
    {
        int r = GetRemainingSeconds();
        if (r <= 0)
        {
            // Only a granted attempt is stamped, so refused calls do not push the cooldown back.
            _lastAttempt = DateTime.UtcNow;
            remainingSeconds = 0;
            return true;
        }
        remainingSeconds = r;
        return false;
    }

    /// <summary>Số giây còn bị chặn (0 = không bị chặn).</summary>
    public int GetRemainingSeconds()
    {
        if (_lastAttempt == DateTime.MinValue) return 0;
        double left = (_cooldown - (DateTime.UtcNow - _lastAttempt)).TotalSeconds;
        // Rounds up, so 2.1 s left reports 3, and 0 is never reported while still blocked.
        return left <= 0 ? 0 : (int)Math.Ceiling(left);
    }

    /// <summary>Bỏ trạng thái chặn.</summary>
    public void Reset()
    {
        _lastAttempt = DateTime.MinValue;
    }
}

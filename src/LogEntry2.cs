/*
 * Holds one log record, a LogType and its message text, through plain getter and setter methods.
 */
using OpenVPNUtils;

internal sealed class LogEntry2
{
    private LogType logType;

    private string message;

    public LogType GetLogType()
    {
        return logType;
    }

    public void SetLogType(LogType value)
    {
        logType = value;
    }

    public string GetMessage()
    {
        return message;
    }

    public void SetMessage(string value)
    {
        message = value;
    }
}

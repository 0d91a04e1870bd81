internal sealed class LogEntry
{
    public string message;
    public CheckLevel source;
    public string details;
    public LogEntry(string message,CheckLevel source,string details)
    {
        this.message=message;
        this.source=source;
        // details is never null: a null argument becomes an empty string.
        this.details=details??string.Empty;
    }
}

/// <summary>What ConnectionMonitor tells its handlers about the licence it waits on.</summary>
internal enum MonitorEvent
{
    Ended,
    Warning,
    Expiring,
    TimedOut
}

/// <summary>Which levels the log viewer shows.</summary>
internal enum LogFilter
{
	All,
	Info,
	Warning,
	Error
}

/// <summary>The level of one self-check result.</summary>
internal enum CheckLevel
{
	Info,
	Warning,
	Error
}

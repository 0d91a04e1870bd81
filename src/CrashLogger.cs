/*
 * Reports unhandled exceptions and unobserved task exceptions. InstallHandlers hooks both events.
 * LogException builds a report with up to three chained exception messages and a base64-encoded
 * stack of at most six non-blank lines, then hands it to ErrorReporter, which sends it immediately
 * when the process is terminating.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class CrashLogger
{
	public static void InstallHandlers()
	{
		// Interlocked.Exchange sets installed to 1 atomically, so only the first caller installs
		// the handlers, even with concurrent callers.
		if (Interlocked.Exchange(ref CrashLogger.installed, 1) != 0)
		{
			return;
		}
		try
		{
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
			{
				CrashLogger.LogException(e.ExceptionObject as Exception, StringDecoder2.ResolveString(1902110736) + (e.IsTerminating ? StringDecoder2.ResolveString(1902110752) : string.Empty), e.IsTerminating);
			};
			TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs e)
			{
				CrashLogger.LogException(e.Exception, StringDecoder2.ResolveString(1902110771), false);
				try
				{
					// SetObserved keeps the runtime's unobserved-exception policy from treating
					// this task exception as unhandled.
					e.SetObserved();
				}
				catch
				{
				}
			};
		}
		catch
		{
		}
	}

	public static void LogException(Exception ex, string label, bool isFatal)
	{
		if (ex == null)
		{
			return;
		}
		try
		{
			string headPart = CrashLogger.BuildReport(ex, label);
			// Fatal reports use ReportImmediately because the process may end as soon as the
			// handler returns.
			if (isFatal)
			{
				ErrorReporter.ReportImmediately(StringDecoder2.ResolveString(1902110790), headPart);
			}
			else
			{
				ErrorReporter.Report(StringDecoder2.ResolveString(1902110790), headPart);
			}
		}
		catch
		{
		}
	}

	private static string BuildReport(Exception ex, string label)
	{
		StringBuilder sb = new StringBuilder(256);
		sb.Append(label).Append(StringDecoder2.ResolveString(1901983872));
		Exception ie = ex;
		int i = 0;
		// Visits at most three exceptions (ex and its first two inner exceptions) and puts a
		// separator before every one after the first.
		while (ie != null && i < 3)
		{
			if (i > 0)
			{
				sb.Append(StringDecoder2.ResolveString(1902110802));
			}
			sb.Append(ie.GetType().Name).Append(StringDecoder2.ResolveString(1901983872)).Append(TextSanitizer.CleanText(ie.Message, 0));
			ie = ie.InnerException;
			i++;
		}
		// Only the outermost exception's stack trace is included.
		sb.Append('\n').Append(StringDecoder2.ResolveString(1902110831)).Append(CrashLogger.EncodeStack(ex.StackTrace, 6));
		return sb.ToString();
	}

	private static string EncodeStack(string stackTrace, int maxlines)
	{
		// An empty trace gives FlattenStack's fixed placeholder text, which is still encoded. An
		// empty string results only when every line is blank.
		string flatStack = CrashLogger.FlattenStack(stackTrace, maxlines);
		if (string.IsNullOrEmpty(flatStack))
		{
			return string.Empty;
		}
		try
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(flatStack));
		}
		catch
		{
			return string.Empty;
		}
	}

	private static string FlattenStack(string stackTrace, int maxlines)
	{
		if (string.IsNullOrEmpty(stackTrace))
		{
			return StringDecoder2.ResolveString(1902110845);
		}
		string[] lines = stackTrace.Split(new char[]
		{
			'\n'
		});
		StringBuilder sb = new StringBuilder();
		int added = 0;
		foreach (string originallines in lines)
		{
			string line = originallines.TrimEnd(new char[]
			{
				'\r',
				'\t',
				' '
			});
			// Blank lines are skipped and not counted, so maxlines 6 keeps the first six non-blank
			// lines.
			if (line.Trim().Length != 0)
			{
				if (added > 0)
				{
					sb.Append('\n');
				}
				sb.Append(line);
				if (++added >= maxlines)
				{
					break;
				}
			}
		}
		return sb.ToString();
	}

	private static int installed;
}

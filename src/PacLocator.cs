using System;
using JalraVia.Model;

/// <summary>Where the system finds the PAC script the local proxy serves.</summary>
public sealed class PacLocator
{
	private readonly Configuration configuration;

	public PacLocator(Configuration configuration)
	{
		this.configuration = configuration;
	}

	/// <summary>The PAC URL on the local port; the tick count keeps the system from using a cached copy.</summary>
	public string GetPacUrl()
	{
		return "http://127.0.0.1:" + configuration.localPort + "/pac?t=" + DateTime.Now.Ticks;
	}
}

using System;
using System.Net;
using JalraVia.Model;

/// <summary>
/// The local proxy's running state: the server list its strategies pick from and the peak speeds
/// the statistics sampler last saw.
/// </summary>
internal sealed class AppContext
{
	private readonly Configuration configuration;

	/// <summary>Highest upload sample, in KB/s, of the last server the sampler visited.</summary>
	public int dtk;

	/// <summary>Highest download sample, in KB/s, of the last server the sampler visited.</summary>
	public int dtl;

	public AppContext(Configuration configuration)
	{
		this.configuration = configuration;
	}

	public Configuration GetConfigs()
	{
		return configuration;
	}
}

/// <summary>How a server is being picked: spread at random, or for a UDP relay session.</summary>
internal enum SelectionMode2
{
	Random,
	Udp
}

/// <summary>A server-picking strategy of the local proxy.</summary>
internal interface IServerManager
{
	string Name { get; }

	string GetStatus();

	void Refresh();

	Server Connect(SelectionMode2 mode, IPEndPoint clientEndPoint, EndPoint remoteEndPoint);

	void SetLatency(Server server, TimeSpan latency);

	void Select(Server server);

	void Activate(Server server);

	void Deactivate(Server server);
}

using System;
using System.Net;
using JalraVia.Model;

/// <summary>
/// The local proxy's running state: the server list its strategies pick from, the statistics
/// settings, the strategy in use, and the peak speeds the statistics sampler last saw.
/// </summary>
internal sealed class AppContext
{
	private readonly Configuration configuration;
	private readonly StatisticsStrategyConfiguration statistics;
	private IServerManager strategy;

	/// <summary>Highest upload sample, in KB/s, of the last server the sampler visited.</summary>
	public int maxUpload;

	/// <summary>Highest download sample, in KB/s, of the last server the sampler visited.</summary>
	public int maxDownload;

	public AppContext(Configuration configuration, StatisticsStrategyConfiguration statistics)
	{
		this.configuration = configuration;
		this.statistics = statistics;
	}

	public Configuration GetConfigs()
	{
		return configuration;
	}

	public StatisticsStrategyConfiguration GetStatisticsStrategyConfiguration()
	{
		return statistics;
	}

	public ServerLatencyMonitor NodeSelector
	{
		get { return ServerLatencyMonitor.GetInstance(); }
	}

	public IServerManager GetCurrentStrategy()
	{
		return strategy;
	}

	/// <summary>The server for a new connection: the strategy's pick, or the first server without one.</summary>
	public Server Connect(SelectionMode2 mode, IPEndPoint clientEndPoint, EndPoint remoteEndPoint)
	{
		if (strategy != null)
		{
			return strategy.Connect(mode, clientEndPoint, remoteEndPoint);
		}
		return configuration.configs.Count > 0 ? configuration.configs[0] : null;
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

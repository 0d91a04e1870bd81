using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using JalraVia.Model;

/// <summary>
/// Keeps to one server while it works: the quickest of those that have not failed in the last
/// minute. A failure (Deactivate) moves the choice on; Activate clears it.
/// </summary>
internal sealed class ServerSelector2 : IServerManager
{
	private readonly AppContext context;
	private readonly object syncRoot = new object();
	private readonly Dictionary<string, TimeSpan> latencies = new Dictionary<string, TimeSpan>();
	private readonly Dictionary<string, DateTime> failures = new Dictionary<string, DateTime>();
	private Server current;

	public ServerSelector2(AppContext context)
	{
		this.context = context;
	}

	public string Name
	{
		get { return "High availability"; }
	}

	public string GetStatus()
	{
		return "HighAvailability";
	}

	public void Refresh()
	{
		lock (syncRoot)
		{
			current = Choose();
		}
	}

	public Server Connect(SelectionMode2 mode, IPEndPoint clientEndPoint, EndPoint remoteEndPoint)
	{
		lock (syncRoot)
		{
			return current ?? (current = Choose());
		}
	}

	public void SetLatency(Server server, TimeSpan latency)
	{
		lock (syncRoot)
		{
			latencies[server.GetUniqueKey()] = latency;
		}
	}

	public void Select(Server server)
	{
		lock (syncRoot)
		{
			current = server;
		}
	}

	public void Activate(Server server)
	{
		lock (syncRoot)
		{
			failures.Remove(server.GetUniqueKey());
		}
	}

	public void Deactivate(Server server)
	{
		lock (syncRoot)
		{
			failures[server.GetUniqueKey()] = DateTime.UtcNow;
			if (current != null && current.GetUniqueKey() == server.GetUniqueKey())
			{
				current = Choose();
			}
		}
	}

	private Server Choose()
	{
		List<Server> servers = context.GetConfigs().configs;
		DateTime recent = DateTime.UtcNow.AddMinutes(-1);
		TimeSpan latency;
		DateTime failedAt;
		return servers
			.Where(s => !failures.TryGetValue(s.GetUniqueKey(), out failedAt) || failedAt < recent)
			.OrderBy(s => latencies.TryGetValue(s.GetUniqueKey(), out latency) ? latency : TimeSpan.MaxValue)
			.FirstOrDefault() ?? servers.FirstOrDefault();
	}
}

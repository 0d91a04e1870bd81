/*
 * Chooses which server to hand out by scoring per-server statistics from the context's latency
 * monitor. A timer, started only by Refresh, re-reads the statistics and reruns Run each interval,
 * and Run stores its pick in _nextServer. Connect returns that stored pick, so picking happens in
 * the background rather than per connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalraVia.Model;

/// <summary>
/// VPN代理服务器选择策略（统计选优）
/// </summary>
internal sealed class FastestServerPicker : IServerManager, IDisposable
{
	private readonly AppContext _context;
	private Server _nextServer;
	private readonly Timer _timer;
	private Dictionary<string, List<StatisticsRecord>> _statistics;  // statistics

	public FastestServerPicker(AppContext context)
	{
		_context = context;
		var configs = context.GetConfigs().configs;
		if (configs.Count > 0)
		{
			// A random start means Connect has a server before any statistics exist; with no
			// configs it stays null.
			int i = new Random().Next() % configs.Count;

			_nextServer = configs.ElementAt(i);  // 确保一开始就有一个备选节点
		}

		// No due time is given, so the timer stays idle until Refresh calls Change.
		_timer = new Timer(DoCallback);
	}

	private ServerLatencyMonitor GetSelector() => _context.NodeSelector;

	private int GetStatisticsInterval()
	{
		// Minutes become milliseconds for the timer period; for example, 30 minutes gives
		// 1,800,000.
		return (int)TimeSpan.FromMinutes(_context.GetStatisticsStrategyConfiguration().ChoiceKeptMinutes).TotalMilliseconds;
	}

	private void DoCallback(object state)
	{
		var configs = _context.GetConfigs().configs;
		UpdateStatistics();
		Run(configs);
	}

	private void UpdateStatistics()
	{
		// Pending records are preferred, then stored records; if both are null, the previous
		// snapshot is kept.
		_statistics = GetSelector().PendingRecords()
									?? GetSelector().Records() ?? _statistics;
	}

	private float? GetScore(string name, List<StatisticsRecord> records)
	{
		var strategyConfiguration = _context.GetStatisticsStrategyConfiguration();
		float? score = null;
		// All of a server's records are merged into one record, keeping only the non-null speed
		// and latency samples.
		var record = new StatisticsRecord(name,									// 生成记录
			records.Where(r => r.MaxInboundSpeed != null)
				.Select(r => r.MaxInboundSpeed.Value).ToList(),
			records.Where(r => r.MaxOutboundSpeed != null)
				.Select(r => r.MaxOutboundSpeed.Value).ToList(),
			records.Where(r => r.AverageLatency != null)
				.Select(r => r.AverageLatency.Value).ToList());
		record.SetResponse(records.Select(add => add.AverageResponse).ToList());
		foreach (var courtesy in strategyConfiguration.Calculations)
		{
			// 先用引用获取值
			string propertyName = courtesy.Key;
			// Each configured key names a public field, read by reflection; unknown names yield
			// null and are skipped, as are zero weights.
			var c = typeof(StatisticsRecord).GetField(propertyName);
			dynamic propertyValue = c?.GetValue(record);
			var weight = courtesy.Value;
			if (propertyValue == null || weight.Equals(0f))
			{
				continue;
			}

			// The score stays null unless at least one term counts, which lets Run drop unscored
			// servers; for example, terms 10×0.5 and 20×(−1) give −15.
			score = score ?? 0f;
			score += propertyValue * weight;
		}
		return score;
	}

	private void Run(List<Server> servers)
	{
		if (_statistics == null) return;
		if (servers.Count == 0) return;
		try
		{
			var result = servers.Select(s => new { Server = s, Key = s.GetUniqueKey() })
				.Where(add => _statistics.ContainsKey(add.Key))
				.Select(val => new { ServerWithKey = val, Score = GetScore(val.Key, _statistics[val.Key]) })
				.Where(s => s.Score.HasValue)
				.Select(s => new { s.ServerWithKey.Server, Score = s.Score }).ToArray();

			// With fewer than two scored servers there is nothing to compare, so the earlier pick
			// stays.
			if (result.Length < 2)
			{
				PrintBox(StringDecoder2.ResolveString(1901978286));
				return;
			}
			// The comparison is strict, so on a tie the later server wins.
			var best = result.Aggregate((curMax, d) =>
				 curMax.Score > d.Score ? curMax : d);

			PrintBox(string.Format(StringDecoder2.ResolveString(1901978337), best.Server.GetFormattedName(), best.Score));

			_nextServer = best.Server;
		}
		catch (Exception e)
		{
			Logger.LogSocketException(e);
		}
	}

	private void PrintBox(string content)
	{
		// Output appears only while this picker is the context's active strategy.
		if (_context.GetCurrentStrategy()?.GetStatus() == GetStatus())
		{
			Console.WriteLine(content);
		}
	}

	public string GetStatus()
	{
		return StringDecoder2.ResolveString(1901978132);
	}

	public string Name => TextResources2.GetText(StringDecoder2.ResolveString(1901978184));

	#region 实现 IServerManager

	public Server Connect(SelectionMode2 mode, System.Net.IPEndPoint source,
		System.Net.EndPoint destination)
	{
		// Run may leave this null when fewer than two servers score.
		if (_nextServer == null)
		{
			Run(_context.GetConfigs().configs);
		}

		return _nextServer;
	}

	public void Refresh()
	{
		Run(_context.GetConfigs().configs);
		// Scores are recomputed at once, then the timer fires immediately and repeats every
		// interval.
		_timer?.Change(0, GetStatisticsInterval());
	}

	public void Deactivate(Server server)
	{
		// We don't need to do anything
	}

	public void Select(Server server)
	{
		// We don't need to do anything
	}

	public void Activate(Server server)
	{
		// We don't need to do anything
	}

	public void SetLatency(Server server, TimeSpan ts)
	{
		// We don't need to do anything
	}

	#endregion

	public void Dispose()
	{
		_timer.Dispose();
	}
}

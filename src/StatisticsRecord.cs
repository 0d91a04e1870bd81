using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraVia.Model
{
	/// <summary>
	/// One statistics sample of a server: its speeds (KB/s), latencies and ping replies (ms), with
	/// their averages, minimums and maximums. FastestServerPicker weighs these fields by name.
	/// </summary>
	public sealed class StatisticsRecord
	{
		public DateTime Timestamp = DateTime.Now;

		public string ServerIdentifier;

		public int? AverageLatency;

		public int? MinLatency;

		public int? MaxLatency;

		public int? AverageInboundSpeed;

		public int? MinInboundSpeed;

		public int? MaxInboundSpeed;

		public int? AverageOutboundSpeed;

		public int? MinOutboundSpeed;

		public int? MaxOutboundSpeed;

		public int? AverageResponse;

		public int? MinResponse;

		public int? MaxResponse;

		/// <summary>The share of pings that got no reply, from 0 to 1.</summary>
		public float? PackageLoss;

		public StatisticsRecord()
		{
		}

		public StatisticsRecord(string identifier, ICollection<int> inboundSpeeds, ICollection<int> outboundSpeeds, ICollection<int> latencies)
		{
			ServerIdentifier = identifier;
			if (inboundSpeeds != null && inboundSpeeds.Count > 0)
			{
				AverageInboundSpeed = (int)inboundSpeeds.Average();
				MinInboundSpeed = inboundSpeeds.Min();
				MaxInboundSpeed = inboundSpeeds.Max();
			}
			if (outboundSpeeds != null && outboundSpeeds.Count > 0)
			{
				AverageOutboundSpeed = (int)outboundSpeeds.Average();
				MinOutboundSpeed = outboundSpeeds.Min();
				MaxOutboundSpeed = outboundSpeeds.Max();
			}
			if (latencies != null && latencies.Count > 0)
			{
				AverageLatency = (int)latencies.Average();
				MinLatency = latencies.Min();
				MaxLatency = latencies.Max();
			}
		}

		/// <summary>Takes the ping replies; a null reply counts as lost.</summary>
		public void SetResponse(ICollection<int?> responses)
		{
			if (responses == null || responses.Count == 0)
			{
				return;
			}
			List<int> replies = responses.Where(r => r.HasValue).Select(r => r.Value).ToList();
			if (replies.Count > 0)
			{
				AverageResponse = (int)replies.Average();
				MinResponse = replies.Min();
				MaxResponse = replies.Max();
			}
			PackageLoss = (responses.Count - replies.Count) / (float)responses.Count;
		}

		public bool IsEmptyData()
		{
			return AverageInboundSpeed == null && AverageOutboundSpeed == null && AverageLatency == null && AverageResponse == null && PackageLoss == null;
		}
	}

	/// <summary>How the statistics are collected and how FastestServerPicker scores them.</summary>
	public sealed class StatisticsStrategyConfiguration
	{
		public bool StatisticsEnabled = true;

		public bool ByHourOfDay = true;

		public bool Ping;

		public int ChoiceKeptMinutes = 10;

		public int DataCollectionMinutes = 10;

		public int RepeatTimesNum = 4;

		/// <summary>Weights by StatisticsRecord field name; a server's score is the weighted sum.</summary>
		public Dictionary<string, float> Calculations = new Dictionary<string, float>
		{
			{ "AverageResponse", -1f },
			{ "PackageLoss", -100f },
			{ "MaxInboundSpeed", 0.1f }
		};
	}
}

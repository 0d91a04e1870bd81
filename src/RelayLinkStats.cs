/*
 * JSON record of link statistics between a source and a destination relay id; RttEwmaMs is
 * nullable, so a missing or null RTT stays null.
 */
using Newtonsoft.Json;

public sealed class RelayLinkStats
{
    [JsonProperty("src_relay")]
    public int SrcRelay;
    [JsonProperty("dst_relay")]
    public int DstRelay;
    [JsonProperty("rtt_ewma_ms")]
    public double? RttEwmaMs;
    [JsonProperty("loss_pct")]
    public double LossPct;
    [JsonProperty("consecutive_miss")]
    public int ConsecutiveMiss;
    [JsonProperty("samples_total")]
    public int SamplesTotal;
    [JsonProperty("last_probe")]
    public string LastProbe;
    public RelayLinkStats()
    {
    }
}

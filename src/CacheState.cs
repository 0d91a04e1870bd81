/// <summary>What the SNI filter knows of a flow: not seen yet, waiting for more of its ClientHello, or dropped.</summary>
internal enum CacheState
{
	New,
	Pending,
	Dropped
}

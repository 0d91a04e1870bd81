/// <summary>
/// Packet classifier: classifies an IPv4 packet from a buffer without copying.
///
/// The classifier works on a raw buffer (byte[]) and an offset, reading only the IP header
/// and, for TCP/UDP, the port fields. Certain broadcast/multicast destinations (when enabled
/// in the settings) and blocked ports are dropped; otherwise the verdict depends on the
/// packet size thresholds from the settings.
/// </summary>
public sealed class PacketClassifier
{
	public TunnelSettings GetSettings()
	{
		return this.policy;
	}

	public PacketVerdict ClassifyPacket(byte[] buf, int offset, int bufferSize)
	{
		// Anything shorter than a minimal 20-byte IPv4 header passes as Normal.
		if (buf == null || bufferSize < 20)
		{
			return PacketVerdict.Normal;
		}
		// This check is written so that offset + bufferSize cannot overflow while still keeping
		// the packet inside buf.
		if (offset < 0 || offset > buf.Length - bufferSize)
		{
			return PacketVerdict.Normal;
		}
		if (buf[offset] >> 4 != 4)
		{
			return PacketVerdict.Normal;
		}
		// IHL counts 32-bit words. For example, 5 gives 20 bytes and 15 gives 60.
		int ihl = (int)(buf[offset] & 15) * 4;
		if (ihl < 20 || ihl > bufferSize)
		{
			return PacketVerdict.Normal;
		}
		byte proto = buf[offset + 9];
		// The broadcast and multicast drop follows the skip-private setting (read by GetKeepAlive).
		if (this.policy.GetKeepAlive())
		{
			// The destination address is read big-endian from header bytes 16 to 19.
			uint dstIp = (uint)((uint)buf[offset + 16] << 24 | (uint)buf[offset + 17] << 16 | (uint)buf[offset + 18] << 8 | (uint)buf[offset + 19]);
			if (dstIp == 3758096635U || dstIp == 3758096636U || dstIp == 4026531834U || dstIp == 4294967295U)
			{
				return PacketVerdict.Drop;
			}
		}
		// The port block follows the skip-bad-ports setting (read by GetAllowLocalTraffic).
		if ((proto == 6 || proto == 17) && this.policy.GetAllowLocalTraffic())
		{
			int L4Start = offset + ihl;
			// The four port bytes must lie inside the packet. A truncated TCP or UDP header skips
			// the port check.
			if (L4Start + 4 <= offset + bufferSize)
			{
				ushort srcPort = (ushort)((int)buf[L4Start] << 8 | (int)buf[L4Start + 1]);
				ushort dstPort = (ushort)((int)buf[L4Start + 2] << 8 | (int)buf[L4Start + 3]);
				// The table has 65536 entries, so any ushort port indexes it without a bounds
				// check.
				if (this.portBlockTable[(int)srcPort] || this.portBlockTable[(int)dstPort])
				{
					return PacketVerdict.Drop;
				}
			}
		}
		// Tiny is tested first. If GetPollInterval is at least GetTimeout, Burst is never
		// returned.
		if (bufferSize <= this.policy.GetPollInterval())
		{
			return PacketVerdict.Tiny;
		}
		if (bufferSize <= this.policy.GetTimeout())
		{
			return PacketVerdict.Burst;
		}
		return PacketVerdict.Normal;
	}

	public PacketClassifier(TunnelSettings policy = null)
	{
		this.policy = (policy ?? TunnelSettings.CreateDefault());
		this.portBlockTable = new bool[65536];
		if (this.policy.GetBlockedPorts() != null)
		{
			// Duplicate ports in the blocked list are harmless, because they set the same entry
			// again.
			foreach (ushort port in this.policy.GetBlockedPorts())
			{
				this.portBlockTable[(int)port] = true;
			}
		}
	}

	private readonly TunnelSettings policy;

	private readonly bool[] portBlockTable;
}

/*
 * Holds the changing state of one peer connection around a fixed owner id and a 16-byte copy of
 * the caller's secret. Phase, port, sequence and last activity go through Volatile or Interlocked
 * so threads can read and write them, while the address and flag fields are plain. Reset returns
 * everything except the owner id and the secret to its starting state.
 */
using System;
using System.Net;
using System.Threading;

public sealed class PeerSession
{
	private readonly ulong ownerId;

	private readonly byte[] secret;

	private readonly ReplayWindow stats;

	private int phase;

	private int port;

	private long sequence;

	private long lastActivity;

	private IPAddress localAddress;

	private IPAddress remoteAddress;

	private IPAddress relayAddress;

	private ushort flags;

	public PeerSession(ulong ownerId, byte[] secret)
	{
		if (secret == null)
		{
			throw new ArgumentNullException(StringDecoder2.ResolveString(1901921356));
		}
		// Only the first 16 bytes are copied, so longer secrets are truncated and later changes to
		// the caller's array do not reach the session.
		if (secret.Length < 16)
		{
			throw new ArgumentException(StringDecoder2.ResolveString(1901921369) + 16.ToString() + StringDecoder2.ResolveString(1901921879), StringDecoder2.ResolveString(1901921400));
		}
		this.ownerId = ownerId;
		this.secret = new byte[16];
		Buffer.BlockCopy(secret, 0, GetSecret(), 0, 16);
		stats = new ReplayWindow();
		phase = 0;
	}

	public ulong GetOwnerId()
	{
		return ownerId;
	}

	/// <summary>
	/// Returns the internal array itself, not a copy.
	/// </summary>
	public byte[] GetSecret()
	{
		return secret;
	}

	public ReplayWindow GetStats()
	{
		return stats;
	}

	public ConnectionState4 GetPhase()
	{
		return (ConnectionState4)Volatile.Read(ref phase);
	}

	public void SetPhase(ConnectionState4 value)
	{
		Volatile.Write(ref phase, (int)value);
	}

	public ushort GetPort()
	{
		return (ushort)Volatile.Read(ref port);
	}

	public void SetPort(ushort value)
	{
		Volatile.Write(ref port, value);
	}

	/// <summary>
	/// Interlocked keeps this 64-bit read and write atomic, even in a 32-bit process.
	/// </summary>
	public long GetLastActivity()
	{
		return Interlocked.Read(ref lastActivity);
	}

	public void SetLastActivity(long value)
	{
		Interlocked.Exchange(ref lastActivity, value);
	}

	public IPAddress GetLocalAddress()
	{
		return localAddress;
	}

	public void SetLocalAddress(IPAddress value)
	{
		localAddress = value;
	}

	public IPAddress GetRemoteAddress()
	{
		return remoteAddress;
	}

	public void SetRemoteAddress(IPAddress value)
	{
		remoteAddress = value;
	}

	public IPAddress GetRelayAddress()
	{
		return relayAddress;
	}

	public void SetRelayAddress(IPAddress value)
	{
		relayAddress = value;
	}

	public ushort GetFlags()
	{
		return flags;
	}

	public void SetFlags(ushort value)
	{
		flags = value;
	}

	/// <summary>
	/// The first value is 1 after construction or Reset; the cast keeps the low 32 bits, so the
	/// counter wraps to 0 at 2^32.
	/// </summary>
	public uint NextSequence()
	{
		return (uint)Interlocked.Increment(ref sequence);
	}

	public void Reset()
	{
		SetPhase(default(ConnectionState4));
		SetPort(0);
		Interlocked.Exchange(ref sequence, 0L);
		SetLastActivity(0L);
		GetStats().Reset();
		SetLocalAddress(null);
		SetRemoteAddress(null);
		SetRelayAddress(null);
		SetFlags(0);
	}
}

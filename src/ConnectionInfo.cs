using System;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// One file-transfer job of FileTransferHub, as ProgressForm shows it: which way it goes, the peer,
/// its files, the bytes moved and the rate (Latency, in bytes per second).
/// </summary>
public sealed class ConnectionInfo
{
	public uint Id;

	public JobKind ServerConfig;

	public string Hostname;

	public string Username;

	public string Note;

	public IPEndPoint RemoteEndPoint;

	public string[] Tags;

	public ConnectionState3 State;

	public DateTime StartTime;

	public DateTime EndTime;

	public long BytesSent;

	public long BytesReceived;

	public double Latency;

	public List<FileEntry> Peers = new List<FileEntry>();

	/// <summary>Time since the start, up to the end once the job has ended.</summary>
	public TimeSpan Duration()
	{
		if (StartTime == default(DateTime))
		{
			return TimeSpan.Zero;
		}
		return (EndTime == default(DateTime) ? DateTime.UtcNow : EndTime) - StartTime;
	}
}

public enum JobKind
{
	Outgoing,
	Incoming
}

/// <summary>One file of a transfer job.</summary>
public sealed class FileEntry
{
	public string Name;

	public long Size;

	public long Transferred;

	public ConnectionState3 State;

	/// <summary>How much of the file has moved, in percent.</summary>
	public double GetPercent()
	{
		return Size > 0 ? Transferred * 100.0 / Size : 100.0;
	}
}

/// <summary>The states of a transfer job and of each of its files.</summary>
public enum ConnectionState3
{
	Idle,
	Waiting,
	Pending,
	Connecting,
	Connected,
	Transferring,
	Paused,
	Completed,
	Declined,
	Cancelled,
	TimedOut,
	Failed,
	Disconnected
}

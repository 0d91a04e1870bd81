/// <summary>
/// Holds four transfer limits with defaults of 1024 for chunk size, 256 for queue length, 104857600
/// (100 MiB) for maximum size and 5 retries. CreateDefault returns those defaults, and Clone copies
/// the four values into a new, independent instance. The setters accept any value without checks.
/// </summary>
public sealed class TransferSettings
{
	private int chunkSize = 1024;

	private int queueLength = 256;

	private long maxSize = 104857600L;

	private int retryLimit = 5;

	public int GetChunkSize()
	{
		return chunkSize;
	}

	public void SetChunkSize(int value)
	{
		chunkSize = value;
	}

	public int GetQueueLength()
	{
		return queueLength;
	}

	public void SetQueueLength(int value)
	{
		queueLength = value;
	}

	public long GetMaxSize()
	{
		return maxSize;
	}

	public void SetMaxSize(long value)
	{
		maxSize = value;
	}

	public int GetRetryLimit()
	{
		return retryLimit;
	}

	public void SetRetryLimit(int value)
	{
		retryLimit = value;
	}

	public static TransferSettings CreateDefault()
	{
		return new TransferSettings();
	}

	public TransferSettings Clone()
	{
		TransferSettings settings = new TransferSettings();
		settings.SetChunkSize(GetChunkSize());
		settings.SetQueueLength(GetQueueLength());
		settings.SetMaxSize(GetMaxSize());
		settings.SetRetryLimit(GetRetryLimit());
		return settings;
	}
}

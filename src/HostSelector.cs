using System;
using System.Threading;

/// <summary>
/// The API hosts and the endpoint URLs built on the selected one. The host directory is hidden
/// data that is not in the source, so every URL starts empty: InitializeHosts finds no host and
/// reports failure, and each caller then takes its own error path.
/// </summary>
internal sealed class HostSelector
{
	public static readonly HostSelector Instance = new HostSelector();

	public static string SelectedHost = string.Empty;

	public static string EndpointUrl2 = string.Empty;

	public static string EndpointUrl3 = string.Empty;

	public static string EndpointUrl4 = string.Empty;

	public static string EndpointUrl5 = string.Empty;

	public static string EndpointUrl6 = string.Empty;

	public static string EndpointUrl7 = string.Empty;

	public static string EndpointUrl10 = string.Empty;

	public static string EndpointUrl12 = string.Empty;

	private HostSelector()
	{
	}

	/// <summary>Looks for a reachable host off the calling thread; onReady once the URLs are set, else onFailed.</summary>
	public void InitializeHosts(Action onReady, Action onFailed)
	{
		ThreadPool.QueueUserWorkItem(delegate
		{
			if (string.IsNullOrEmpty(SelectedHost))
			{
				onFailed?.Invoke();
			}
			else
			{
				onReady?.Invoke();
			}
		});
	}

	/// <summary>
	/// Hands a host's reply on to onReply. An empty reply means the host failed: the request is
	/// tried again through onRetry only when another host could be selected.
	/// </summary>
	public void RequestConnection(string response, Action onReply, Action onRetry)
	{
		if (string.IsNullOrEmpty(response) && TryRefresh(1))
		{
			onRetry?.Invoke();
			return;
		}
		onReply?.Invoke();
	}

	/// <summary>Runs onConnected when a host is selected, else selects one first (onReconnected), or gives up (onCancelled).</summary>
	public void Connect(string payload, Action onConnected, Action onReconnected, Action onCancelled)
	{
		if (!string.IsNullOrEmpty(SelectedHost))
		{
			onConnected?.Invoke();
			return;
		}
		InitializeHosts(onReconnected, onCancelled);
	}

	/// <summary>After failures, moves to another host; false when there is none.</summary>
	public bool TryRefresh(int failureCount)
	{
		return false;
	}
}

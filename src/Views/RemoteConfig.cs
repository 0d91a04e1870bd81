using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>A server's load status, as the server-status list gives it.</summary>
internal sealed class ServerSettings
{
    public string Placeholder;
}

/// <summary>
/// The servers' load statuses, fetched from the server host (the same host the server lists come
/// from) as an array of entries under the server-list keys s_name and r_ip with a status.
/// </summary>
internal static class RemoteConfig
{
    private static readonly object tableLock = new object();
    private static Dictionary<string, ServerSettings> table = new Dictionary<string, ServerSettings>();
    private static DateTime fetchedAt = DateTime.MinValue;

    public static bool TryFindEntry(string name, string address, out ServerSettings result)
    {
        lock (tableLock)
        {
            return table.TryGetValue(name ?? string.Empty, out result) || table.TryGetValue(address ?? string.Empty, out result);
        }
    }

    /// <summary>
    /// Fetches the statuses again unless the last fetch is under a minute old; true when a fresh
    /// table was read.
    /// </summary>
    public static async Task<bool> RefreshAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        if (!forceRefresh && DateTime.UtcNow - fetchedAt < TimeSpan.FromMinutes(1))
        {
            return false;
        }
        if (string.IsNullOrEmpty(HostSelector.EndpointUrl4))
        {
            TaskCompletionSource<bool> hosts = new TaskCompletionSource<bool>();
            HostSelector.Instance.InitializeHosts(() => hosts.TrySetResult(true), () => hosts.TrySetResult(false));
            if (!await hosts.Task.ConfigureAwait(false) || string.IsNullOrEmpty(HostSelector.EndpointUrl4))
            {
                return false;
            }
        }
        TaskCompletionSource<string> reply = new TaskCompletionSource<string>();
        new WebRequestClient().StartGet(HostSelector.EndpointUrl4, false, (text, postToContext) => reply.TrySetResult(text));
        string body = await reply.Task.ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested || string.IsNullOrEmpty(body))
        {
            return false;
        }
        Dictionary<string, ServerSettings> fresh = new Dictionary<string, ServerSettings>();
        try
        {
            foreach (JObject entry in JArray.Parse(body))
            {
                ServerSettings settings = new ServerSettings { Placeholder = (string)entry["status"] };
                string name = (string)entry["s_name"];
                string address = (string)entry["r_ip"];
                if (!string.IsNullOrEmpty(name)) fresh[name] = settings;
                if (!string.IsNullOrEmpty(address)) fresh[address.Trim()] = settings;
            }
        }
        catch (Exception)
        {
            return false;
        }
        lock (tableLock)
        {
            table = fresh;
            fetchedAt = DateTime.UtcNow;
        }
        return true;
    }
}

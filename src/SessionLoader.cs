/*
 * Loads a Session2 asynchronously, first running host initialisation when EndpointUrl12 is empty.
 * The task completes with the session when its completed handler fires, or with null when host
 * setup fails or an exception is thrown. Only TrySetResult is ever called on the task, so it never
 * faults.
 */
using System;
using System.Threading.Tasks;

internal static class SessionLoader
{
    public static Task<Session2> LoadSessionAsync()
    {
        var tcs = new TaskCompletionSource<Session2>();
        try
        {
            if (string.IsNullOrEmpty(HostSelector.EndpointUrl12))
            {
                HostSelector.Instance.InitializeHosts(() => LoadSession(tcs), () => tcs.TrySetResult(null));
            }
            else
            {
                LoadSession(tcs);
            }
        }
        catch
        {
            tcs.TrySetResult(null);
        }

        return tcs.Task;
    }

    private static void LoadSession(TaskCompletionSource<Session2> tcs)
    {
        try
        {
            var session = new Session2();
            // The handler is registered before Load, so a load that completes during the Load call
            // still completes the task.
            session.AddCompletedHandler(new EventHandler((sender, args) => tcs.TrySetResult(session)));
            session.Load();
        }
        catch
        {
            tcs.TrySetResult(null);
        }
    }
}

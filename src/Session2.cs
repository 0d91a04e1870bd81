using System;
using Newtonsoft.Json;

/// <summary>
/// The update manifest read from the update endpoint: the newest version, its change log and where
/// to download it. Load fetches it in the background and raises the completed handlers either way;
/// a failed fetch leaves the fields null.
/// </summary>
public sealed class Session2
{
    /// <summary>The running program's version.</summary>
    public static readonly string RunningVersion = typeof(Session2).Assembly.GetName().Version.ToString();

    /// <summary>The newest version.</summary>
    public string mcj;

    /// <summary>The change log, as one text.</summary>
    public string mco;

    /// <summary>The installer's download address.</summary>
    public string mcm;

    /// <summary>The installer's file name.</summary>
    public string mcl;

    private EventHandler completed;

    public void AddCompletedHandler(EventHandler handler)
    {
        completed += handler;
    }

    public void Load()
    {
        new WebRequestClient().StartGet(HostSelector.EndpointUrl12, false, (text, postToContext) =>
        {
            try
            {
                if (!string.IsNullOrEmpty(text)) JsonConvert.PopulateObject(text, this);
            }
            catch (JsonException)
            {
            }
            completed?.Invoke(this, EventArgs.Empty);
        });
    }
}

/*
 * Holds connection settings in private fields behind get and set methods, fills defaults in the
 * constructor and checks them in Validate. The constructor supplies three servers, a three-minute
 * timeout, a region, an account name, a delimiter and an open action. Profile name, process name,
 * password and email start as null. Validate throws on the first failing rule, so callers must set
 * at least the profile name before calling it.
 */
using System;
using System.Collections.Generic;

public sealed class ConnectionOptions
{
    private string profileName;
    private string processName;
    private IList<string> servers;
    private TimeSpan timeout;
    private string region;
    private string accountName;
    private string password;
    private string email;
    private string delimiter;
    private Action<string> openAction;
    /// <summary>
    /// Each default goes through its setter, so a caller can replace it later with a plain Set
    /// call; the server list is the exception, because SetServers is private.
    /// </summary>
    public ConnectionOptions()
    {
        SetServers(new List<string>{StringDecoder2.ResolveString(1901949515),StringDecoder2.ResolveString(1901977106),StringDecoder2.ResolveString(1901949510)});
        SetTimeout(TimeSpan.FromMinutes(3));
        SetRegion(StringDecoder2.ResolveString(1901949520));
        SetAccountName(StringDecoder2.ResolveString(1901949563));
        SetDelimiter(StringDecoder2.ResolveString(1901949558));
        SetOpenAction(OpenInShell);
    }
    public string GetProfileName()
    {
        return profileName;
    }
    public void SetProfileName(string v)
    {
        profileName=v;
    }
    public string GetProcessName()
    {
        return processName;
    }
    public void SetProcessName(string v)
    {
        processName=v;
    }
    /// <summary>
    /// Returns the stored list itself, so callers that add or remove entries change these options
    /// directly; that is the only way to alter the servers after construction.
    /// </summary>
    public IList<string> GetServers()
    {
        return servers;
    }
    private void SetServers(IList<string> v)
    {
        servers=v;
    }
    public TimeSpan GetTimeout()
    {
        return timeout;
    }
    public void SetTimeout(TimeSpan v)
    {
        timeout=v;
    }
    public string GetRegion()
    {
        return region;
    }
    public void SetRegion(string v)
    {
        region=v;
    }
    public string GetAccountName()
    {
        return accountName;
    }
    public void SetAccountName(string v)
    {
        accountName=v;
    }
    public string GetPassword()
    {
        return password;
    }
    public void SetPassword(string v)
    {
        password=v;
    }
    public string GetEmail()
    {
        return email;
    }
    public void SetEmail(string v)
    {
        email=v;
    }
    public string GetDelimiter()
    {
        return delimiter;
    }
    public void SetDelimiter(string v)
    {
        delimiter=v;
    }
    public Action<string> GetOpenAction()
    {
        return openAction;
    }
    public void SetOpenAction(Action<string> v)
    {
        openAction=v;
    }
    /// <summary>
    /// Checks run in this order and the first failure throws InvalidOperationException; password,
    /// email, region, account name and process name are not checked.
    /// </summary>
    internal void Validate()
    {
        if(String.IsNullOrWhiteSpace(GetProfileName()))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901949855));
        }
        if((GetServers()==null||GetServers().Count==0))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901949930));
        }
        if(GetTimeout()<=TimeSpan.Zero)
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901949733));
        }
        // The delimiter must be non-blank and must both begin and end with the same resolved
        // string, compared ordinally.
        if(String.IsNullOrWhiteSpace(GetDelimiter())||!GetDelimiter().StartsWith(StringDecoder2.ResolveString(1901983316),StringComparison.Ordinal)||!GetDelimiter().EndsWith(StringDecoder2.ResolveString(1901983316),StringComparison.Ordinal))
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901949800));
        }
        if(GetOpenAction()==null)
        {
            throw new InvalidOperationException(StringDecoder2.ResolveString(1901949123));
        }
    }
    internal static void OpenInShell(string url)
    {
        // UseShellExecute lets the OS choose the handler for the given text, so a URL opens in its
        // default program instead of being started as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});
    }
}

/// <summary>Opens an address, given in parts, with the shell's handler.</summary>
internal static class ProcessLauncher
{
    public static void OpenPath(string site, string path, string query)
    {
        ConnectionOptions.OpenInShell(site + path + query);
    }
}

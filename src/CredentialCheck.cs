/// <summary>
/// True only when both strings resolved through StringDecoder2 contain non-whitespace characters.
/// </summary>
internal static class CredentialCheck
{
    public static bool HasCredentials()
    {
        return !string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1902116440)) && !string.IsNullOrWhiteSpace(StringDecoder2.ResolveString(1902115928));
    }
}

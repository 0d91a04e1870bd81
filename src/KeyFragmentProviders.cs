// The fragment providers SecretVault joins. Their fragments are hidden data that is not in the
// source, so each returns null and SecretVault's own check reports the missing fragment.

internal static class Base64XorDecoder
{
    internal static string DecodeText()
    {
        return null;
    }
}

internal static class StringDecoder
{
    internal static string DecodeText()
    {
        return null;
    }
}

internal static class KeyFragmentProviderXq
{
    internal static string klq()
    {
        return null;
    }
}

internal static class KeyFragmentProviderQa
{
    internal static string iay()
    {
        return null;
    }
}

internal static class XorStringDecoder
{
    internal static string Decode()
    {
        return null;
    }
}

using System.Text.RegularExpressions;

public static class IpAddressRedactor
{
    private static readonly Regex GsPattern = new Regex(StringDecoder2.ResolveString(1901926151), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HsPattern = new Regex(StringDecoder2.ResolveString(1901926180), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex IpPattern = new Regex(StringDecoder2.ResolveString(1901926224), RegexOptions.Compiled);
    private static readonly Regex JwtPattern = new Regex(StringDecoder2.ResolveString(1901925531), RegexOptions.Compiled);
    private static readonly Regex Ss58Pattern = new Regex(StringDecoder2.ResolveString(1901925556), RegexOptions.Compiled);
    private static readonly Regex UrlAuthPattern = new Regex(StringDecoder2.ResolveString(1901925406), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JsonAccessKeyPattern = new Regex(StringDecoder2.ResolveString(1901925450), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JsonSessionTokenPattern = new Regex(StringDecoder2.ResolveString(1901925474), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BearerHostPattern = new Regex(StringDecoder2.ResolveString(1901925761), RegexOptions.Compiled);

    /// <summary>
    /// Null or empty text is returned unchanged. SanitizeMessage behaves the same.
    /// </summary>
    public static string SanitizeLog(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Sanitize(text);
    }

    public static string SanitizeMessage(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Sanitize(text);
    }

    private static string Sanitize(string text)
    {
        // When any of these three match, the whole text is dropped and null is returned, even for
        // non-empty input.
        if (UrlAuthPattern.IsMatch(text)) return null;
        if (BearerHostPattern.IsMatch(text)) return null;
        if (JsonSessionTokenPattern.IsMatch(text)) return null;

        text = GsPattern.Replace(text, StringDecoder2.ResolveString(1901925793));
        text = HsPattern.Replace(text, StringDecoder2.ResolveString(1901925838));
        text = JwtPattern.Replace(text, StringDecoder2.ResolveString(1901925846));
        text = Ss58Pattern.Replace(text, StringDecoder2.ResolveString(1901925886));
        // Addresses are masked after the token replacements.
        text = IpPattern.Replace(text, match => MaskPublicAddress(match));
        text = JsonAccessKeyPattern.Replace(text, StringDecoder2.ResolveString(1901925633));
        return text;
    }

    private static string MaskPublicAddress(Match match)
    {
        string value = match.Value;
        // Groups 1 and 2 are read as the first two octets. A value over 255 fails the byte parse
        // and the match is left as is.
        if (!byte.TryParse(match.Groups[1].Value, out byte first)) return value;
        if (!byte.TryParse(match.Groups[2].Value, out byte second)) return value;

        if (first == 10) return value;
        if (first == 172 && second >= 16 && second <= 31) return value;
        if (first == 192 && second == 168) return value;
        if (first == 127) return value;
        if (first == 169 && second == 254) return value;
        if (first == 0) return value;
        if (first >= 224) return value;

        // Only the first two octets are passed to the format.
        return string.Format(StringDecoder2.ResolveString(1901925675), first, second);
    }
}

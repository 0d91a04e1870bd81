/*
 * Turns arbitrary text into a trimmed, length-capped string. IpAddressRedactor.SanitizeMessage
 * runs first. Then four compiled patterns rewrite matches, carriage returns become spaces, and
 * further string and pattern replacements run before truncation. Every pattern and replacement
 * string comes from StringDecoder2.ResolveString.
 */
using System;
using System.Text.RegularExpressions;

internal static class TextSanitizer
{
    private static readonly Regex KeyValueRegex = new Regex(StringDecoder2.ResolveString(1902111116), RegexOptions.Compiled);

    private static readonly Regex PrimaryRedactRegex = new Regex(StringDecoder2.ResolveString(1902111007), RegexOptions.Compiled);

    private static readonly Regex SecondaryRedactRegex = new Regex(StringDecoder2.ResolveString(1902111036), RegexOptions.Compiled);

    private static readonly Regex ReplacementRegex = new Regex(StringDecoder2.ResolveString(1902111065), RegexOptions.Compiled);

    public static string CleanText(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        string result;
        try
        {
            result = IpAddressRedactor.SanitizeMessage(text) ?? string.Empty;
        }
        catch
        {
            // If the redactor throws, the unchanged input still passes through all the later
            // replacements.
            result = text;
        }
        // Each match keeps its text up to and including the first ':' or '=', and MaskValue
        // replaces the rest.
        result = KeyValueRegex.Replace(result, (Match match) => TextSanitizer.MaskValue(match.Value));
        result = ReplacementRegex.Replace(result, StringDecoder2.ResolveString(1902112392));
        result = PrimaryRedactRegex.Replace(result, StringDecoder2.ResolveString(1902112409));
        result = SecondaryRedactRegex.Replace(result, StringDecoder2.ResolveString(1902112409));
        // Trim runs after carriage returns become spaces, so a trailing "\r" leaves no trailing
        // blank.
        result = result.Replace('\r', ' ').Replace(StringDecoder2.ResolveString(1901978033), StringDecoder2.ResolveString(1901962125)).Trim();
        result = Regex.Replace(result, StringDecoder2.ResolveString(1902112424), StringDecoder2.ResolveString(1901969626));
        // A zero or negative maxLength turns truncation off. Otherwise, 25 characters with
        // maxLength 10 keep 10 and get a suffix, so the result can exceed maxLength.
        if (maxLength > 0 && result.Length > maxLength)
        {
            result = result.Substring(0, maxLength) + StringDecoder2.ResolveString(1901872661);
        }
        return result;
    }

    private static string MaskValue(string value)
    {
        // IndexOfAny finds whichever separator comes first. For "key=abc" it returns 3, which
        // keeps "key=" before the mask string.
        int separatorIndex = value.IndexOfAny(new char[2] { ':', '=' });
        if (separatorIndex < 0)
        {
            // With no separator, the whole match becomes the mask string.
            return StringDecoder2.ResolveString(1902112409);
        }
        return value.Substring(0, separatorIndex + 1) + StringDecoder2.ResolveString(1902112409);
    }
}

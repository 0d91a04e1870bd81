/*
 * Static helpers for null-tolerant string checks, ASCII-only case changes, line reading from a
 * TextReader, quoting and substring replacement. IsEqualTo, StartsWith, EndsWith and ReplaceAll
 * overloads without an explicit comparison resolve it through GetActiveComparison. That method
 * returns the calling thread's override if one was set, and otherwise the process-wide default,
 * which is Ordinal until SetDefaultComparison changes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

static class StringExtensions
{
    /// <summary>
    /// Each thread has its own copy, starting as null; null means the thread follows
    /// defaultComparison. SetThreadComparison takes a non-nullable value, so once a thread sets it,
    /// that thread no longer follows later default changes.
    /// </summary>
    [ThreadStatic]
    static StringComparison? threadComparison;

    /// <summary>
    /// Shared by all threads; it is read on every comparison that has no thread override.
    /// </summary>
    static StringComparison defaultComparison = StringComparison.Ordinal;

    /// <summary>
    /// Each two-character string becomes an {open, close} pair, and their order sets Quote's
    /// preference: double quotes first, then single quotes, then brackets.
    /// </summary>
    static readonly char[][] quoteDelimiters =
        new[] {
            "\"\"", "\'\'", "<>", "()", "[]", "{}", "¡¿", "¿¡"
        }
        .Select(e => e.ToCharArray())
        .ToArray();

    // Get the default string comparison for IsEqualTo, StartsWith, and EndsWith methods.
    public static StringComparison GetDefaultComparison()
    {
        return defaultComparison;
    }

    // Set the default string comparison for IsEqualTo, StartsWith, and EndsWith methods.
    public static void SetDefaultComparison(StringComparison value)
    {
        defaultComparison = value;
    }

    // Get the current string comparison, either the default one or the one set by SetThreadComparison.
    public static StringComparison GetActiveComparison()
    {
        return threadComparison ?? GetDefaultComparison();
    }

    // Set the current string comparison.
    public static void SetThreadComparison(StringComparison value)
    {
        threadComparison = value;
    }

    // Determines whether a string is null or empty.
    public static bool IsNullOrEmpty(this string value)
    {
        return string.IsNullOrEmpty(value);
    }

    // Determine whether a string is null, empty, or consist of only whitespaces.
    public static bool IsNullOrWhiteSpace(this string value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    // Determine whether a string has only whitespaces.
    public static bool IsAllWhitespace(this string value)
    {
        // Throws on null because foreach dereferences the string; an empty string returns true,
        // since no character fails the test.
        foreach (char ch in value)
        {
            if (!char.IsWhiteSpace(ch))
            {
                return false;
            }
        }
        return true;
    }

    // Determine whether a string is interned in the CLR interned string table or not.
    public static string FindInterned(this string value)
    {
        if (value == null)
        {
            throw new ArgumentNullException("value");
        }
        // Returns the pooled instance when one exists and null otherwise, without adding anything
        // to the pool.
        return String.IsInterned(value);
    }

    // Intern a string if it has not been interned.
    public static string Intern(this string value)
    {
        if (value == null)
        {
            throw new ArgumentNullException("value");
        }
        // Adds the string to the pool if absent; callers should keep the returned reference, which
        // may differ from the argument.
        return String.Intern(value);
    }

    // Convert a string to lower case.
    public static string ToLowerAscii(this string value)
    {
        // Null, empty or whitespace-only input is returned as the same instance, without being
        // copied.
        if (value.IsNullOrWhiteSpace())
            return value;
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch < 'A' || ch > 'Z')
            {
                sb.Append(ch);
            }
            else
            {
                // Only 'A' to 'Z' are shifted by 32, so 'Q' (81) becomes 'q' (113). Letters
                // outside ASCII, such as 'Ä', are copied unchanged.
                sb.Append((char)(ch + (int)'a' - (int)'A'));
            }
        }
        return sb.ToString();
    }

    // Convert a string to upper case.
    public static string ToUpperAscii(this string value)
    {
        if (value.IsNullOrWhiteSpace())
            return value;
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch < 'a' || ch > 'z')
            {
                sb.Append(ch);
            }
            else
            {
                // The same shift of 32 in reverse: 'q' (113) becomes 'Q' (81).
                sb.Append((char)(ch - ((int)'a' - (int)'A')));
            }
        }
        return sb.ToString();
    }

    // Determines whether two strings match.
    // Important: The IndexOf method of a string is culture-sensitive and the default culture can have linguistic exceptions that can make IndexOf method behave unpredictably.
    // If the strings are known to use invariant culture, use OrdinalIgnoreCase to make IndexOf(str, StringComparison.OrdinalIgnoreCase) equivalent to ToUpperInvariant(x) == ToUpperInvariant(y).
    // https://msdn.microsoft.com/en-us/library/system.string.indexof(v=vs.110).aspx#Anchor_4
    // https://msdn.microsoft.com/en-us/library/system.stringcomparison(v=vs.110).aspx
    public static bool IsEqualTo(this string str1, string str2)
    {
        // String.Equals treats two nulls as equal, and treats null and any string as different.
        return String.Equals(str1, str2, GetActiveComparison());
    }

    public static bool IsEqualTo(this string str1, string str2, StringComparison comparisonType)
    {
        return String.Equals(str1, str2, comparisonType);
    }

    public static bool StartsWithChar(this string value, char c)
    {
        if (value.IsNullOrEmpty())
            return false;
        return value[0] == c;
    }

    public static bool StartsWithAnyChar(this string value, IEnumerable<char> chars)
    {
        if (value.IsNullOrEmpty())
            return false;
        return chars.Contains(value[0]);
    }

    /// <summary>
    /// AsEnumerable makes the call bind to the IEnumerable overload instead of calling this method
    /// again.
    /// </summary>
    public static bool StartsWithAnyChar(this string value, char[] chars)
    {
        return value.StartsWithAnyChar(chars.AsEnumerable());
    }

    public static bool StartsWith(this string str, string prefix)
    {
        if (str == null || prefix == null)
            return false;
        return str.StartsWith(prefix, GetActiveComparison());
    }

    public static bool StartsWith(this string str, string prefix, StringComparison comparisonType)
    {
        if (str == null || prefix == null)
            return false;
        return str.StartsWith(prefix, comparisonType);
    }

    public static bool StartsWith(this string str, string prefix, bool ignoreCase, System.Globalization.CultureInfo culture)
    {
        if (str == null || prefix == null)
            return false;
        return str.StartsWith(prefix, ignoreCase, culture);
    }

    public static bool EndsWithChar(this string value, char c)
    {
        if (value.IsNullOrEmpty())
            return false;
        // Last() here gives the same character as value[value.Length - 1].
        return value.Last() == c;
    }

    public static bool EndsWithAnyChar(this string value, IEnumerable<char> chars)
    {
        if (value.IsNullOrEmpty())
            return false;
        // A null chars sequence makes Contains throw, but only after the empty check has passed.
        return chars.Contains(value.Last());
    }

    public static bool EndsWithAnyChar(this string value, char[] chars)
    {
        return value.EndsWithAnyChar(chars.AsEnumerable());
    }

    public static bool EndsWith(this string str, string suffix)
    {
        if (str == null || suffix == null)
            return false;
        return str.EndsWith(suffix, GetActiveComparison());
    }

    public static bool EndsWith(this string str, string suffix, StringComparison comparisonType)
    {
        if (str == null || suffix == null)
            return false;
        return str.EndsWith(suffix, comparisonType);
    }

    public static bool EndsWith(this string str, string suffix, bool ignoreCase, System.Globalization.CultureInfo culture)
    {
        if (str == null || suffix == null)
            return false;
        return str.EndsWith(suffix, ignoreCase, culture);
    }

    // https://msdn.microsoft.com/en-us/library/system.io.textreader.readline(v=vs.110).aspx
    // https://msdn.microsoft.com/en-us/library/dd233250.aspx
    // https://docs.microsoft.com/en-us/dotnet/csharp/language-reference/keywords/yield
    public static IEnumerable<string> ReadLines(this TextReader tr)
    {
        String line;
        // The sequence is lazy: lines are read only as the caller enumerates. The reader is not
        // disposed. Enumerating a second time continues from the reader's current position.
        while ((line = tr.ReadLine()) != null)
        {
            yield return line;
        }
    }

    public static IEnumerable<string> ReadNonEmptyLines(this TextReader tr)
    {
        String line;
        while ((line = tr.ReadLine()) != null)
        {
            // Only zero-length lines are skipped, so a line holding spaces is still yielded.
            if (line == String.Empty)
                continue;
            yield return line;
        }
    }

    public static IEnumerable<string> ReadNonBlankLines(this TextReader tr)
    {
        String line;
        while ((line = tr.ReadLine()) != null)
        {
            // IsAllWhitespace returns true for "", so blank lines and empty lines are both
            // dropped.
            if (line.IsAllWhitespace())
                continue;
            yield return line;
        }
    }

    public static string Quote(this string str)
    {
        if (str == null)
            return "\"\"";
        // The first pair whose two characters are both absent from the text wins. For example, say
        // "hi" contains a double quote but no single quote, so it becomes 'say "hi"'. An empty
        // string takes the first pair and yields "".
        foreach (var delimiters in quoteDelimiters)
        {
            if (str.IndexOfAny(delimiters) < 0)
            {
                return delimiters[0] + str + delimiters[1];
            }
        }
        // Backslashes are doubled before quotes are escaped. In the reverse order, the backslash
        // added before each quote would be doubled again.
        return '"' + str.Replace("\\", @"\\").Replace("\"", "\\\"") + '"';
    }

    public static string ReplaceAll(this string sArg, string oldValue, string newValue, StringComparison comparisonType)
    {
        // An empty oldValue is rejected because IndexOf would keep finding it at the same
        // position, and the loop would never end.
        if (oldValue.IsNullOrEmpty())
            throw new ArgumentException(null, "oldValue");
        // A null replacement is treated as empty, so the matches are deleted.
        if (newValue == null)
            newValue = string.Empty;
        if (sArg.IsNullOrEmpty())
            return sArg;
        var buffer = new System.Text.StringBuilder(sArg.Length);
        int pos = 0;
        int oldLen = oldValue.Length;
        // Each search resumes after the end of the previous match, so matches never overlap. For
        // example, replacing "aa" with "b" in "aaa" finds index 0, sets pos to 2, finds nothing
        // more, and leaves "a" after "b".
        for (int i = sArg.IndexOf(oldValue, comparisonType); i != -1; i = sArg.IndexOf(oldValue, i, comparisonType))
        {
            buffer.Append(sArg, pos, i - pos);
            buffer.Append(newValue);
            i += oldLen;
            pos = i;
        }
        // After the loop, pos is the index just past the last match, or 0 when there was no match.
        CollectionHelpers.AppendTail(buffer, sArg, pos);
        return buffer.ToString();
    }

    /// <summary>
    /// With the Ordinal default, "ABab".ReplaceAll("a", "x") replaces only the lowercase a. Under
    /// OrdinalIgnoreCase both letters are replaced.
    /// </summary>
    public static string ReplaceAll(this string sArg, string oldValue, string newValue)
    {
        return sArg.ReplaceAll(oldValue, newValue, GetActiveComparison());
    }
}

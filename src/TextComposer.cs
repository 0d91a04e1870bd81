/*
 * Builds a short string at run time. Each EncodedChars entry minus the CharOffsets entry at the
 * same index becomes one char, and the collected chars are returned in reverse order.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class TextComposer
{
    static readonly int[] EncodedChars = new int[] { 83, 76, 35, 125 };
    static readonly int[] CharOffsets = new int[] { 11, -26, -38, 16 };

    internal static string ComposeReversedText()
    {
        var raw = new StringBuilder(EncodedChars.Length);
        for (var i = 0; i < EncodedChars.Length; i++)
        {
            raw.Append(Convert.ToChar(EncodedChars[i] - CharOffsets[i]));
        }
        return new string(raw.ToString().Reverse().ToArray());
    }
}

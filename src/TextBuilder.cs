/*
 * Builds a fixed four-character string at run time from two parallel tables.
 */
using System.Text;

internal static class TextBuilder
{
    private static readonly int[] Values = new int[] { 100, 144, 123, 118 };
    private static readonly int[] Offsets = new int[] { 23, 67, 23, 36 };

    internal static string BuildText()
    {
        StringBuilder builder = new StringBuilder(Values.Length);
        for (int i = 0; i < Values.Length; i++)
        {
            // Each character is the value minus the offset at the same index, so both arrays must
            // stay the same length.
            builder.Append((char)(Values[i] - Offsets[i]));
        }
        return builder.ToString();
    }
}

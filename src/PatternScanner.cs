/*
 * Splits a byte stream from an AsyncSocket into text messages separated by a fixed delimiter. The
 * constructor encodes the delimiter, builds two Boyer-Moore shift tables and starts the first
 * receive. Each OnReceive completion adds the new bytes, cuts out every complete message with
 * Search and hands each decoded message to the message callback. It then moves leftover bytes to
 * the front of the buffer and receives again. The buffered byte count travels in the async state,
 * while offset persists in a field. End of stream, an exception, a full buffer or a callback
 * returning true all end with the completion callback receiving the unconsumed bytes.
 */
using System;
using System.Net.Sockets;
using System.Text;

public sealed class PatternScanner
{
    private readonly AsyncSocket socket;
    private readonly Func<string, object, bool> messageHandler;
    private readonly Action<Exception, object> errorHandler;
    private readonly Action<byte[], int, int, object> completedHandler;
    private readonly Encoding encoding;
    private readonly byte[] delimiter;
    private readonly int[] badCharTable;
    private readonly int[] suffixTable;
    private readonly object state;
    private readonly byte[] buffer;
    private int offset;
    /// <summary>
    /// Only onError and onCompleted may be null; they are then skipped when raised. The buffer must
    /// hold at least one whole encoded delimiter. The first receive is issued here with an async
    /// state of 0 buffered bytes, so callbacks can start as soon as data arrives.
    /// </summary>
    public PatternScanner(AsyncSocket receiver, Func<string, object, bool> onMessage, Action<Exception, object> onError, Action<byte[], int, int, object> onCompleted, Encoding textEncoding, string delimiterText, int bufferSize, object userState)
    {
        if (receiver == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902100564));
        }
        if (onMessage == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902100577));
        }
        if (textEncoding == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902100606));
        }
        if (delimiterText == null)
        {
            throw new ArgumentNullException(StringDecoder2.ResolveString(1902100875));
        }
        socket = receiver;
        messageHandler = onMessage;
        errorHandler = onError;
        completedHandler = onCompleted;
        encoding = textEncoding;
        state = userState;
        delimiter = textEncoding.GetBytes(delimiterText);
        if (delimiter.Length == 0)
        {
            throw new ArgumentException(StringDecoder2.ResolveString(1902100864), StringDecoder2.ResolveString(1902100887));
        }
        if (bufferSize < delimiter.Length)
        {
            throw new ArgumentException(StringDecoder2.ResolveString(1902100908), StringDecoder2.ResolveString(1902100915));
        }
        badCharTable = BuildCharTable(delimiter);
        suffixTable = BuildOffsetTable(delimiter);
        buffer = new byte[bufferSize];
        receiver.BeginReceive(buffer, 0, bufferSize, SocketFlags.None, OnReceive, 0);
    }

    private void OnReceive(IAsyncResult result)
    {
        // Bytes buffered by earlier receives, always starting at index 0, because offset is reset
        // to 0 before every receive is issued.
        var count = (int)result.AsyncState;
        try
        {
            var received = socket.EndReceive(result);
            if (received == 0)
            {
                RaiseCompleted(count);
                return;
            }
            count += received;
            int index;
            // Example with delimiter "|" and 10 new bytes "abc|defg|h": the match at 3 yields
            // "abc", offset 4 and count 6. The match at 8 yields "defg", offset 9 and count 1. The
            // leftover "h" is then copied to index 0.
            while ((index = Search(buffer, offset, count, delimiter, suffixTable, badCharTable)) != -1)
            {
                var length = index - offset;
                var message = encoding.GetString(buffer, offset, length);
                offset = index + delimiter.Length;
                count -= length;
                count -= delimiter.Length;
                if (messageHandler(message, state))
                {
                    RaiseCompleted(count);
                    return;
                }
            }
            // Because data starts at 0 on entry, count equals the buffer length only if offset is
            // still 0 and no delimiter was found, so no room is left for one to arrive.
            if (count == buffer.Length)
            {
                RaiseError(new IndexOutOfRangeException(StringDecoder2.ResolveString(1902100936)));
                RaiseCompleted(count);
                return;
            }
            if (offset > 0)
            {
                Buffer.BlockCopy(buffer, offset, buffer, 0, count);
                offset = 0;
            }
            socket.BeginReceive(buffer, count, buffer.Length - count, SocketFlags.None, OnReceive, count);
        }
        catch (Exception ex)
        {
            RaiseError(ex);
            RaiseCompleted(count);
        }
    }

    private void RaiseError(Exception error)
    {
        errorHandler?.Invoke(error, state);
    }

    private void RaiseCompleted(int count)
    {
        completedHandler?.Invoke(buffer, offset, count, state);
    }

    /// <summary>
    /// Tries each alignment of needle in haystack[start, start + count), comparing right to left,
    /// and returns the index where a match begins or -1. On a mismatch, i has already moved left
    /// over the matched bytes. It then advances by the larger of the good-suffix shift for that
    /// match length and the bad-character shift for the mismatching byte.
    /// </summary>
    public static int Search(byte[] haystack, int start, int count, byte[] needle, int[] suffixShifts, int[] charShifts)
    {
        var end = start + count;
        var i = needle.Length - 1 + start;
        while (i < end)
        {
            var j = needle.Length - 1;
            for (; needle[j] == haystack[i]; i--, j--)
            {
                if (j == 0)
                {
                    return i;
                }
            }
            i += Math.Max(suffixShifts[needle.Length - 1 - j], charShifts[haystack[i]]);
        }
        return -1;
    }

    /// <summary>
    /// For pattern {1,2,3}, byte 1 maps to 2, byte 2 maps to 1 and every other byte maps to 3. Byte
    /// 3 also maps to 3, because the last position is left out.
    /// </summary>
    private static int[] BuildCharTable(byte[] pattern)
    {
        var table = new int[256];
        for (var i = 0; i < table.Length; i++)
        {
            table[i] = pattern.Length;
        }
        for (var i = 0; i < pattern.Length - 1; i++)
        {
            table[pattern[i]] = pattern.Length - 1 - i;
        }
        return table;
    }

    /// <summary>
    /// Indexed by the number of bytes already matched. The first pass sets shifts that align a
    /// pattern prefix with the matched suffix, and the second overwrites entries where that suffix
    /// recurs earlier. Example: {1,2,1} gives {3,3,4} after the first pass and {1,3,4} after the
    /// second.
    /// </summary>
    private static int[] BuildOffsetTable(byte[] pattern)
    {
        var table = new int[pattern.Length];
        var lastPrefix = pattern.Length;
        for (int i = pattern.Length - 1; i >= 0; i--)
        {
            if (IsPrefix(pattern, i + 1))
            {
                lastPrefix = i + 1;
            }
            table[pattern.Length - 1 - i] = lastPrefix - i + pattern.Length - 1;
        }
        for (var i = 0; i < pattern.Length - 1; i++)
        {
            var suffixLength = SuffixLength(pattern, i);
            table[suffixLength] = pattern.Length - 1 - i + suffixLength;
        }
        return table;
    }

    private static bool IsPrefix(byte[] pattern, int position)
    {
        var i = position;
        var j = 0;
        while (i < pattern.Length)
        {
            if (pattern[i] != pattern[j])
            {
                return false;
            }
            i++;
            j++;
        }
        return true;
    }

    private static int SuffixLength(byte[] pattern, int position)
    {
        var length = 0;
        for (int i = position, j = pattern.Length - 1; i >= 0 && pattern[i] == pattern[j]; i--, j--)
        {
            length++;
        }
        return length;
    }
}

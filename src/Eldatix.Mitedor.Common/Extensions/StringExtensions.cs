/*
 * String helpers for logging and parsing that turn bytes or arbitrary items into separated text,
 * parse hex text into bytes, expand tabs and format times with total hours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Eldatix.Mitedor.Common.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Hex mode prints each byte as two uppercase digits, so {10, 255} becomes "0A FF"; otherwise
    /// it prints "10 255".
    /// </summary>
    public static string ToOutputString(this IEnumerable<byte> bytes, bool isOutputHex = false, string separator = " ")
    {
        if (bytes == null)
        {
            return "";
        }

        var outputStringStringBuilder = new StringBuilder();
        if (isOutputHex)
        {
            foreach (var b in bytes)
            {
                outputStringStringBuilder.AppendFormat("{0:X2}{1}", b, separator);
            }
        }
        else
        {
            foreach (var b in bytes)
            {
                outputStringStringBuilder.AppendFormat("{0}{1}", b, separator);
            }
        }

        // Trim away separator at the end of the string
        return outputStringStringBuilder.ToString().TrimEnd(separator.ToCharArray());
    }

    /// <summary>
    /// TrimEnd removes any trailing run of the separator's characters, so a last item ending in one
    /// of them also loses those characters.
    /// </summary>
    public static string ItemsToString(this IEnumerable items, string separator = " ")
    {
        var outputStringStringBuilder = new StringBuilder();

        foreach (var item in items)
        {
            outputStringStringBuilder.Append(item);
            outputStringStringBuilder.Append(separator);
        }

        // Trim away separator at the end of the string
        return outputStringStringBuilder.ToString().TrimEnd(separator.ToCharArray());
    }

    public static byte[] ByteArrayFromHexString(this string input)
    {
        // A null separator array splits on whitespace, so "0a ff\n10" is joined into "0aff10" and
        // parsed as {0x0A, 0xFF, 0x10}.
        var splitStrings = input.Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
        var inputString = string.Join("", splitStrings);

        if (inputString.Length < 2 || inputString.Length%2 == 1)
        {
            throw new InvalidOperationException("Length of string must be an even number larger than 0");
        }

        var byteArray = new byte[inputString.Length/2];
        for (var i = 0; i < inputString.Length; i = i + 2)
        {
            // Convert.ToByte with base 16 accepts either letter case and throws FormatException on
            // a non-hex pair.
            byteArray[i/2] = Convert.ToByte(inputString.Substring(i, 2), 16);
        }

        return byteArray;
    }

    /// <summary>
    /// Expands each tab to the next multiple of tabSize columns. A size of zero deletes tabs, and a
    /// negative size replaces each tab with that many spaces whatever its column.
    /// </summary>
    public static string Untabify(this string text, int tabSize = 8)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));

        if (tabSize == 0)
        {
            return text.Replace("\t", "");
        }

        if (tabSize < 0)
        {
            var spaces = new string(' ', -tabSize);
            return text.Replace("\t", spaces);
        }

        var pos = 0;
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                sb.Append(ch);
                // Only '\n' resets the column, so '\r' counts as an ordinary character.
                pos = 0;
                continue;
            }

            if (ch == '\t')
            {
                // With tabSize 4 and "ab\tc", pos is 2, so two spaces are added and c lands in
                // column 4.
                var count = tabSize - (pos%tabSize);
                pos += count;
                sb.Append(' ', count);
            }
            else
            {
                sb.Append(ch);
                pos++;
            }
        }

        return sb.ToString();
    }

    public static string TimeSpanWithTotalHoursToString(this TimeSpan time)
    {
        // Hours come from the truncated TotalHours, so days fold into them: 1 day 2 h 3 min 4 s
        // prints "26:03:04".
        return $$"""{{((int)System.Math.Truncate(time.TotalHours)).ToString("D2")}}:{{time.ToString("mm\\:ss")}}""";
    }

    public static string TimeSpanWithTotalHoursToString(this TimeSpan? time)
    {
        return time is null ? String.Empty : TimeSpanWithTotalHoursToString(time.Value);
    }
}

/*
 * Converts between bytes and uuencoded text. UuEncode turns each 3-byte group into four printable
 * characters, and UuDecode reverses that. FormatUuEncodingLine puts a length character in front of
 * the encoded text, and CalculateChecksum sums the byte values.
 */
using Eldatix.Mitedor.Common.Extensions;
using System;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.Common.Encoding;
/// <summary>
/// UU encoding is a form of ASCII encoding originally developed for the Unix operating system
/// </summary>
public static class UuEncoding
{
    public static string UuEncode(byte[] inputBytes)
    {
        // Input is zero-padded to a multiple of 3 bytes, and the padding is encoded too.
        var padding = inputBytes.Length % 3;
        if (padding > 0)
            inputBytes = inputBytes.Concat(new byte[3 - padding]);

        var stringResult = String.Empty;
        for (int i = 0; i < inputBytes.Length; i += 3)
        {
            var encodeBytes = new byte[4];

            // Each 6-bit value is shifted up by 32, except 0, which becomes 96 (a backquote)
            // instead of a space; e.g. 0x43, 0x61, 0x74 split into 16, 54, 5, 52 and encode as
            // "0V%T".
            encodeBytes[0] = (byte)(inputBytes[i] >> 2);
            if (encodeBytes[0] == 0)
                encodeBytes[0] += 96;
            else
                encodeBytes[0] += 32;

            encodeBytes[1] = (byte)(((inputBytes[i] & 0x3) << 4) + (inputBytes[i + 1] >> 4));
            if (encodeBytes[1] == 0)
                encodeBytes[1] += 96;
            else
                encodeBytes[1] += 32;

            encodeBytes[2] = (byte)(((inputBytes[i + 1] & 0xf) << 2) + (inputBytes[i + 2] >> 6));
            if (encodeBytes[2] == 0)
                encodeBytes[2] += 96;
            else
                encodeBytes[2] += 32;

            encodeBytes[3] = (byte)(inputBytes[i + 2] & 0x3f);
            if (encodeBytes[3] == 0)
                encodeBytes[3] += 96;
            else
                encodeBytes[3] += 32;

            stringResult += System.Text.Encoding.ASCII.GetString(encodeBytes);
        }
        return stringResult;
    }
    public static byte[] UuDecode(string inputString)
    {
        // Backquotes pad the string and decode to 0, so a 5-character string is read as 8
        // characters into 6 bytes, padding bytes included.
        while (inputString.Length % 4 > 0)
            inputString += Convert.ToChar(96);

        var outputBytes = new byte[(inputString.Length * 3) / 4];
        var inputIndex = -1;
        var decodeBytes = new byte[4];

        for (int i = 0; i < outputBytes.Length; i += 3)
        {
            // Reads bare 4-character groups with no length character; a backquote gives 0, any
            // other character its code minus 32.
            decodeBytes[0] = (byte)(inputString[++inputIndex] == 96 ? 0 : inputString[inputIndex] - 32);
            decodeBytes[1] = (byte)(inputString[++inputIndex] == 96 ? 0 : inputString[inputIndex] - 32);
            decodeBytes[2] = (byte)(inputString[++inputIndex] == 96 ? 0 : inputString[inputIndex] - 32);
            decodeBytes[3] = (byte)(inputString[++inputIndex] == 96 ? 0 : inputString[inputIndex] - 32);

            // The byte casts drop bits shifted past the top when the four 6-bit values are
            // rejoined into 3 bytes.
            outputBytes[i] = (byte)((decodeBytes[0] << 2) + (decodeBytes[1] >> 4));
            outputBytes[i + 1] = (byte)((decodeBytes[1] << 4) + (decodeBytes[2] >> 2));
            outputBytes[i + 2] = (byte)((decodeBytes[2] << 6) + decodeBytes[3]);
        }
        return outputBytes;
    }
    public static string FormatUuEncodingLine(byte[] inputBytes)
    {
        // The first character is the byte count plus 32, e.g. 45 bytes give 'M'.
        var lineLength = System.Text.Encoding.ASCII.GetString([(byte)(inputBytes.Length + 32)]);
        return lineLength + UuEncode(inputBytes);
    }
    public static uint CalculateChecksum(byte[] inputBytes)
    {
        uint checksum = 0;
        // A plain sum of byte values, which wraps past uint.MaxValue in an unchecked context.
        foreach (var inputByte in inputBytes)
        {
            checksum += inputByte;
        }
        return checksum;
    }
}

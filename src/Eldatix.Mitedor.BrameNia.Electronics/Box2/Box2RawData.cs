/*
 * Holds one timestamped reading from a channel (its strain gauge samples and an error code) and
 * formats it as one separator-delimited text line. The instance override hands off to the static
 * formatter, which writes the time in milliseconds, then the channel id, then each sample.
 */
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

public class Box2RawData : RawData
{
    public Box2RawData(TimeSpan relativeTime, byte channelId, uint[] strainGaugeSamples, ushort error) : base(relativeTime)
    {
        ChannelId = channelId;
        StrainGaugeSamples = strainGaugeSamples;
        Error = error;
    }

    public byte ChannelId { get; }

    public uint[] StrainGaugeSamples { get; }

    public ushort Error { get; }

    /// <summary>
    /// The samplePeriod argument is not used here; timing comes only from RelativeTime.
    /// </summary>
    public override string ToRawDataString(TimeSpan? samplePeriod = null, string separator = ";")
    {
        return ToRawDataString(this, separator);
    }

    public static string ToRawDataString(Box2RawData rawData, string separator = ";")
    {
        var stringBuilder = new StringBuilder();
        // "F0" rounds to whole milliseconds, so 1234.6 ms is written as "1235".
        _ = stringBuilder.Append(rawData.RelativeTime.TotalMilliseconds.ToString("F0"));
        _ = stringBuilder.Append(separator);
        _ = stringBuilder.Append(rawData.ChannelId);

        // With channel 2 and samples {100, 101}, the line is "1235;2;100;101" plus a line ending;
        // Error is not written.
        for (var i = 0; i < rawData.StrainGaugeSamples.Length; i++)
        {
            _ = stringBuilder.Append(separator);
            _ = stringBuilder.Append(rawData.StrainGaugeSamples[i]);
        }

        stringBuilder.AppendLine();

        return stringBuilder.ToString();
    }
}

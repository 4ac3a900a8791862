/*
 * Holds one decoded Bender strain packet and turns it into text rows. The first constructor
 * records a single-channel packet (SeparatePackets) together with its channel id. The second
 * records every channel at once (Combined) and leaves ChannelId null. Both store the samples as an
 * array of per-channel arrays, so the formatter handles either mode with the same loop.
 */
using System;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Bender
{
    public class BenderRawData : RawData
    {
        public byte? ChannelId { get; }
        public uint[][] StrainGaugeSamples { get; }
        public ushort Temperature { get; }
        public ushort RelativeHumidity { get; }
        public BenderStreamingMode StreamingMode { get; }

        public BenderRawData(TimeSpan relativeTime, byte channelId, uint[] strainGaugeSamples, ushort temperature, ushort relativeHumidity) : base(relativeTime)
        {
            StreamingMode = BenderStreamingMode.SeparatePackets;
            ChannelId = channelId;
            StrainGaugeSamples = new[] { strainGaugeSamples };
            Temperature = temperature;
            RelativeHumidity = relativeHumidity;
        }

        public BenderRawData(TimeSpan relativeTime, uint[][] strainGaugeSamples, ushort temperature, ushort relativeHumidity) : base(relativeTime)
        {
            StreamingMode = BenderStreamingMode.Combined;
            StrainGaugeSamples = strainGaugeSamples;
            Temperature = temperature;
            RelativeHumidity = relativeHumidity;
        }

        /// <summary>
        /// samplePeriod is ignored, so the text depends only on this record and the separator.
        /// </summary>
        public override string ToRawDataString(TimeSpan? samplePeriod = null, string separator = ";")
        {
            return ToRawDataString(this, separator);
        }

        /// <summary>
        /// Writes one line per channel: RelativeTime in whole milliseconds, then the channel id,
        /// then every sample, joined by the separator. The id is ChannelId when it is set and the
        /// row index otherwise. For example, a SeparatePackets record for channel 1 at 1500 ms with
        /// samples 10 and 20 gives "1500;1;10;20".
        /// </summary>
        public static string ToRawDataString(BenderRawData rawData, string separator = ";")
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int channelIndex = 0; channelIndex < rawData.StrainGaugeSamples.Length; channelIndex++)
            {
                stringBuilder.Append(rawData.RelativeTime.TotalMilliseconds.ToString("F0"));
                stringBuilder.Append(separator);
                stringBuilder.Append(rawData.ChannelId ?? channelIndex);
                for (int sampleIndex = 0; sampleIndex < rawData.StrainGaugeSamples[channelIndex].Length; sampleIndex++)
                {
                    stringBuilder.Append(separator);
                    stringBuilder.Append(rawData.StrainGaugeSamples[channelIndex][sampleIndex]);
                }
                stringBuilder.AppendLine();
            }
            return stringBuilder.ToString();
        }
    }
}

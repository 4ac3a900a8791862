/*
 * Holds one block of accelerometer samples, one array per channel, alongside temperature readings,
 * and formats them as separator-delimited text rows. Row count comes from the first non-null
 * channel. Each row is a timestamp, one value per channel, then the temperature values. Timestamps
 * count back from the base RelativeTime, so the last row lands exactly on it.
 */
using System;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Bobben;

/// <summary>
/// Store raw data
/// </summary>
public class BobbenRawData : RawData
{
    /// <summary>
    /// Get accelerometer samples
    /// </summary>
    public short[][] AccelerometerSamples { get; }

    /// <summary>
    /// Get temperature samples
    /// </summary>
    public ushort[] TemperatureSamples { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="relativeTime">Relative time for samples</param>
    /// <param name="accelerometerSamples">Accelerometer values</param>
    /// <param name="temperatureSamples">Temperature values</param>
    public BobbenRawData(TimeSpan relativeTime, short[][] accelerometerSamples, ushort[] temperatureSamples) : base(
        relativeTime)
    {
        AccelerometerSamples = accelerometerSamples;
        TemperatureSamples = temperatureSamples;
    }

    /// <inheritdoc />
    public override string ToRawDataString(TimeSpan? samplePeriod, string separator = ";")
    {
        // The period must be supplied here; a null value throws InvalidOperationException from
        // Value.
        return ToRawDataString(this, samplePeriod!.Value, separator);
    }

    /// <summary>
    /// Transform raw data into a string
    /// </summary>
    /// <param name="rawData"></param>
    /// <param name="samplePeriod"></param>
    /// <param name="separator"></param>
    /// <returns></returns>
    public static string ToRawDataString(BobbenRawData rawData, TimeSpan samplePeriod, string separator = ";")
    {
        var dataStringBuilder = new StringBuilder();
        double totalMilliseconds = rawData.RelativeTime.TotalMilliseconds;
        // If every channel is null or the outer array is empty, this is 0 and an empty string is
        // returned.
        int arrayLength = rawData.AccelerometerSamples.Where(samples => samples != null).FirstOrDefault()?.Length ?? 0;
        double samplePeriodMs = samplePeriod.TotalMilliseconds;
        for (var i = 0; i < arrayLength; i++)
        {
            // Example: RelativeTime 1000 ms, 4 samples, period 0.625 ms gives 998.1250 for i=0 and
            // 1000.0000 for i=3. The comma replacement keeps a dot decimal under comma-decimal
            // cultures.
            dataStringBuilder.Append((totalMilliseconds - (arrayLength - (i + 1)) * samplePeriodMs).ToString("F4")
                .Replace(',', '.'));
            dataStringBuilder.Append(separator);

            for (var j = 0; j < rawData.AccelerometerSamples.Length; j++)
            {
                // A null channel is written as 0 so columns stay aligned. Non-null channels must
                // hold at least arrayLength values, or indexing throws.
                if (rawData.AccelerometerSamples[j] is null)
                    dataStringBuilder.Append(0);
                else
                    dataStringBuilder.Append(rawData.AccelerometerSamples[j][i]);

                if (j < rawData.AccelerometerSamples.Length - 1)
                {
                    dataStringBuilder.Append(separator);
                }
            }

            // Every row repeats the full temperature array, each value preceded by the separator.
            foreach (ushort temperatureValue in rawData.TemperatureSamples)
            {
                dataStringBuilder.Append(separator);
                dataStringBuilder.Append(temperatureValue);
            }

            dataStringBuilder.AppendLine();
        }

        return dataStringBuilder.ToString();
    }
}

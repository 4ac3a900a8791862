/*
 * Formats one Box1 packet (per-channel accelerometer samples, one temperature and an error byte at
 * a relative time) as delimited text, one line per sample index, with the instance override
 * forwarding to the static formatter.
 */
using System;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box1;

public class Box1RawData : RawData
{
    public ushort[][] AccelerometerSamples { get; }
    public ushort TemperatureSample { get; }
    public byte Error { get; }

    public Box1RawData(TimeSpan relativeTime, ushort[][] accelerometerSamplesList, ushort temperatureSample,
        byte error) : base(relativeTime)
    {
        AccelerometerSamples = accelerometerSamplesList;
        TemperatureSample = temperatureSample;
        Error = error;
    }

    public override string ToRawDataString(TimeSpan? samplePeriod,
        string separator = ";")
    {
        // A null samplePeriod makes .Value throw InvalidOperationException.
        return ToRawDataString(this, samplePeriod.Value, separator);
    }

    public static string ToRawDataString(Box1RawData rawData, TimeSpan samplePeriod,
        string separator = ";")
    {
        var stringBuilder = new StringBuilder();
        var timeToCompleteRelativeTime = rawData.RelativeTime.TotalMilliseconds;
        // The sample count comes from the first non-null channel; if there is none, the result is
        // empty. Every other non-null channel must hold at least this many samples.
        var numberOfSamples = rawData.AccelerometerSamples.Where(samples => samples != null)?.FirstOrDefault()?.Length ?? 0;
        double sampleIntervalMS =samplePeriod.TotalMilliseconds;

        for (int localIndex = 0; localIndex < numberOfSamples; localIndex++)
        {
           // RelativeTime marks the last sample, so with 100 ms, 4 samples and a 2 ms period the
           // lines get 94, 96, 98 and 100.
           double segmentTimestampMS = timeToCompleteRelativeTime - (numberOfSamples - (localIndex + 1)) * sampleIntervalMS;
            // Keeps a dot decimal mark under cultures that format with a comma.
            stringBuilder.Append(segmentTimestampMS.ToString("F4").Replace(',', '.'));
            stringBuilder.Append(separator);

            // AccelerometerRaw
            for (int i = 0; i < rawData.AccelerometerSamples.Length; i++)
            {
                if (rawData.AccelerometerSamples[i] == null)
                {
                    // A null channel is written as 0.
                    stringBuilder.Append(0);
                }
                else
                {
                    stringBuilder.Append(rawData.AccelerometerSamples[i][localIndex]);
                }

                stringBuilder.Append(separator);
            }

            // Temperature
            stringBuilder.Append(rawData.TemperatureSample);
            stringBuilder.Append(separator);

            // Error
            stringBuilder.Append(rawData.Error);

            // The error value ends each line with no trailing separator.
            stringBuilder.AppendLine();
        }

        return stringBuilder.ToString();
    }
}

/*
 * Holds one block of sensor readings (per-channel accelerometer sample arrays, raw ADC values, a
 * temperature and a humidity value) stamped with a relative time, and turns it into
 * separator-delimited text. The instance override passes to the static formatter, which writes one
 * line per accelerometer sample index. Each line's time is set back from the block's time by the
 * sample period, and the ADC, temperature and humidity values repeat on every line.
 */
using System;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Pacman
{
    public class PacmanRawData : RawData
    {
        // The size of this array depends on the number of channels
        public ushort[][] AccelerometerSamples { get; }

        public ushort[] RawAdcValues { get; }

        public ushort TemperatureSample { get; }

        public ushort RelativeHumidity { get; }

        public PacmanRawData(TimeSpan relativeTime, ushort[][] accelerometerSamples, ushort[] rawAdcValues, ushort temperatureSample, ushort relativeHumidity)
            : base(relativeTime)
        {
            AccelerometerSamples = accelerometerSamples;
            RawAdcValues = rawAdcValues;
            TemperatureSample = temperatureSample;
            RelativeHumidity = relativeHumidity;
        }

        public override string ToRawDataString(TimeSpan? samplePeriod, string separator = ";")
        {
            // Reading samplePeriod.Value throws InvalidOperationException when the period is null,
            // so callers must supply one.
            return ToRawDataString(this, samplePeriod.Value, separator);
        }

        public static string ToRawDataString(PacmanRawData rawData, TimeSpan samplePeriod, string separator = ";")
        {
            var dataAsString = new StringBuilder();
            var relativeTimeTotalInMilliseconds = rawData.RelativeTime.TotalMilliseconds;
            // The line count comes from the first non-null channel, so every channel is expected
            // to share that length; with no usable channel an empty string is returned.
            var accSamplesCount = rawData.AccelerometerSamples?
                .Where(samples => samples != null)
                .FirstOrDefault()?
                .Length ?? 0;
            var samplePeriodTotalInMilliseconds = samplePeriod.TotalMilliseconds;

            for (var i = 0; i < accSamplesCount; i++)
            {
                // The last sample carries the block's own time and earlier ones step back by one
                // period each: time 100 ms, 4 samples and period 2 ms give 94, 96, 98 and 100. F4
                // follows the current culture, so a decimal comma is turned into a point.
                dataAsString
                    .Append((relativeTimeTotalInMilliseconds - (accSamplesCount - (i + 1)) * samplePeriodTotalInMilliseconds)
                        .ToString("F4").Replace(',', '.'));
                dataAsString.Append(separator);

                for (var j = 0; j < rawData.AccelerometerSamples.Length; j++)
                {
                    if (rawData.AccelerometerSamples[j] == null)
                    {
                        // A null channel is written as 0 so each line keeps the same number of
                        // columns.
                        dataAsString.Append(0);
                    }
                    else
                    {
                        dataAsString.Append(rawData.AccelerometerSamples[j][i]);
                    }

                    if (j < rawData.AccelerometerSamples.Length - 1)
                    {
                        dataAsString.Append(separator);
                    }
                }

                foreach (var rawAdcValue in rawData.RawAdcValues)
                {
                    // The channel loop leaves no trailing separator, so one goes before each ADC
                    // value.
                    dataAsString.Append(separator);
                    dataAsString.Append(rawAdcValue);
                }

                dataAsString.Append(separator);
                dataAsString.Append(rawData.TemperatureSample);
                dataAsString.Append(separator);
                dataAsString.Append(rawData.RelativeHumidity);
                dataAsString.AppendLine();
            }

            return dataAsString.ToString();
        }
    }
}

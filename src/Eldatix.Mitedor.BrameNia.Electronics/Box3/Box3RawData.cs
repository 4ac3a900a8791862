/*
 * Holds one block of Box3 samples as four parallel ushort arrays (voltage, current, accumulated
 * charge used, temperature) tied to the block's relative time, and formats the block as text with
 * one separator-joined line per sample. The instance override forwards to the static formatter,
 * which works out each sample's timestamp from the block time and a sample period.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Linq;
using System.Text;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box3
{
    public class Box3RawData : RawData
    {
        public ushort[] Voltage { get; }
        public ushort[] Current { get; }
        public ushort[] AccumulatedChargeUsed { get; }
        public ushort[] Temperature { get; }

        public Box3RawData(TimeSpan relativeTime, ushort[] voltage, ushort[] current, ushort[] accumulatedChargeUsed, ushort[] temperature) : base(relativeTime)
        {
            Voltage = voltage;
            Current = current;
            AccumulatedChargeUsed = accumulatedChargeUsed;
            Temperature = temperature;
        }


        public override string ToRawDataString(TimeSpan? samplePeriod, string separator = ";")
        {
            // A sample period must be supplied, because calling .Value on a null TimeSpan? throws
            // InvalidOperationException.
            return ToRawDataString(this, samplePeriod.Value, separator);
        }

        public static string ToRawDataString(Box3RawData rawData, TimeSpan samplePeriod, string separator = ";")
        {
            StringBuilder stringBuilder = new StringBuilder();
            double reelativeTime = rawData.RelativeTime.TotalMilliseconds;
            // The row count comes from Voltage, so the other three arrays must be at least as long
            // or indexing throws.
            int arrayCount = rawData.Voltage.Length;
            double samplePeriodMs = samplePeriod.TotalMilliseconds;
            for (int i = 0; i < arrayCount; i++)
            {
                // RelativeTime is the time of the last sample, and each earlier sample steps back
                // one period. With 100 ms, 4 samples and a 2 ms period, the rows get 94, 96, 98
                // and 100. F4 gives four decimals, and swapping ',' for '.' keeps a decimal point
                // under comma-decimal cultures.
                stringBuilder.Append((reelativeTime - ((arrayCount - (i + 1)) * samplePeriodMs)).ToString("F4").Replace(',', '.'));
                stringBuilder.Append(separator);
                stringBuilder.Append(rawData.Voltage[i]);
                stringBuilder.Append(separator);
                stringBuilder.Append(rawData.Current[i]);
                stringBuilder.Append(separator);
                stringBuilder.Append(rawData.AccumulatedChargeUsed[i]);
                stringBuilder.Append(separator);
                stringBuilder.Append(rawData.Temperature[i]);
                stringBuilder.AppendLine();
            }
            return stringBuilder.ToString();
        }
    }
}

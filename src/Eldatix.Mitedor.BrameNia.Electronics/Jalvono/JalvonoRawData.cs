/*
 * Carries one timestamped reading from a sensor: strain gauge and accelerometer sample arrays plus
 * optional temperature and humidity values. It can render that reading as a single text line of
 * values joined by a separator, with any missing field left out. The instance method passes its
 * work to the static formatter.
 */
using System;
using System.Linq;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

public class JalvonoRawData : RawData
{
    public byte SensorID { get; }

    public uint[][] StrainGaugeSamples { get; }

    public int[][] AccelerometerSamples { get; }

    public int? TemperatureSample { get; }

    public int? RelativeHumidity { get; }

    public int? AccelerometerTemperatureSample { get; }

    public JalvonoRawData(TimeSpan relativeTime, byte sensorID, uint[][] strainGaugeSamples, int[][] accelerometerSamples, int? temperatureSample, int? relativeHumidity, int? accelerometerTemperatureSample) : base(relativeTime)
    {
        SensorID = sensorID;
        StrainGaugeSamples = strainGaugeSamples;
        AccelerometerSamples = accelerometerSamples;
        TemperatureSample = temperatureSample;
        RelativeHumidity = relativeHumidity;
        AccelerometerTemperatureSample = accelerometerTemperatureSample;
    }

    public override string ToRawDataString(TimeSpan? samplePeriod, string separator = ";")
    {
        return ToRawDataString(this, samplePeriod, separator);
    }

    public static string ToRawDataString(JalvonoRawData rawData, TimeSpan? samplePeriod, string separator = ";")
    {
        var stringBuilder = new StringBuilder();

        // The time is written in milliseconds with four decimals, and any comma is replaced by a
        // dot so the result does not depend on culture; 1.5 ms becomes "1.5000" and never
        // "1,5000".
        stringBuilder.Append(rawData.RelativeTime.TotalMilliseconds.ToString("F4").Replace(',', '.'));
        stringBuilder.Append(separator);

        stringBuilder.Append(rawData.SensorID); // Sensor ID
        stringBuilder.Append(separator);

        // A null array adds nothing, not even a separator. A jagged array is flattened row by row,
        // so [[1,2],[3]] with ";" gives "1;2;3;".
        if (rawData.AccelerometerSamples != null)
        {
            stringBuilder.Append(string.Join(separator, rawData.AccelerometerSamples.SelectMany(x => x)));
            stringBuilder.Append(separator);
        }

        if (rawData.StrainGaugeSamples != null)
        {
            stringBuilder.Append(string.Join(separator, rawData.StrainGaugeSamples.SelectMany(x => x)));
            stringBuilder.Append(separator);
        }

        if (rawData.TemperatureSample != null)
        {
            stringBuilder.Append(rawData.TemperatureSample);
            stringBuilder.Append(separator);
        }

        // Humidity is the last field and gets no trailing separator, so if it is null the line
        // ends with the separator left by the field before it.
        if (rawData.RelativeHumidity != null)
        {
            stringBuilder.Append(rawData.RelativeHumidity);
        }

        stringBuilder.AppendLine();

        return stringBuilder.ToString();
    }
}

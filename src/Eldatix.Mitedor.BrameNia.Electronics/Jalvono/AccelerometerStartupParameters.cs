/*
 * Holds accelerometer startup settings as nullable protobuf-net fields and packs them into a
 * 6-byte command with GetBytes. Any unset field falls back to the matching value of the lazily
 * built Default instance, and SensorId turns IsEnabled into the sensor identifier written first.
 */
using ProtoBuf;
using System;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class AccelerometerStartupParameters
{
    public JalvonoSensorId SensorId
    {
        // Null and false both yield SensorOff.
        get => IsEnabled == true ? JalvonoSensorId.AccelerometerRaw16Bit : JalvonoSensorId.SensorOff;
    }

    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }

    [ProtoMember(3)]
    public ushort? BufferSize { get; set; }

    [ProtoMember(4)]
    public byte? HighPassFilter { get; set; }

    [ProtoMember(5)]
    public byte? DataOutputRateByte { get; set; }
    /// <summary>
    /// Each step of the byte halves the rate: 0 or null gives 4000, and 2 gives 1000.
    /// </summary>
    public double SampleRate { get => 4000.0 / Math.Pow(2, DataOutputRateByte ?? 00); }

    public int GRange
    {
        // Unset or unknown codes read as 10, and the setter stores 0x01 for any value other than
        // 20 or 40.
        get => AccelerometerGRangeByte switch
        {
            0x01 => 10,
            0x02 => 20,
            0x03 => 40,
            _ => 10
        };

        set
        {
            AccelerometerGRangeByte = value switch
            {
                10 => 0x01,
                20 => 0x02,
                40 => 0x03,
                _ => 0x01
            };
        }
    }

    [ProtoMember(6)]
    public byte? AccelerometerGRangeByte { get; set; }

    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        // Layout is the sensor id byte, a two-byte BufferSize, then the G range, high-pass and
        // rate bytes, an order that differs from the ProtoMember numbering.
        binaryWriter.Write((byte)SensorId);
        binaryWriter.Write(BufferSize ?? Default.BufferSize.Value);
        binaryWriter.Write(AccelerometerGRangeByte ?? Default.AccelerometerGRangeByte.Value);
        binaryWriter.Write(HighPassFilter ?? Default.HighPassFilter.Value);
        binaryWriter.Write(DataOutputRateByte ?? Default.DataOutputRateByte.Value);

        return memoryStream.ToArray();
    }

    private static AccelerometerStartupParameters _default;

    public static AccelerometerStartupParameters Default
    {
        get
        {
            // Built once and then shared, so changing a field on Default changes the fallback for
            // every later GetBytes call.
            _default ??= new AccelerometerStartupParameters()
            {
                IsEnabled = true,
                BufferSize = 28,
                HighPassFilter = 0,
                DataOutputRateByte = 0,
                AccelerometerGRangeByte = 3,
            };

            return _default;
        }
    }
}

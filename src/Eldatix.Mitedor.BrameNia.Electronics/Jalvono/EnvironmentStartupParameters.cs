/*
 * Holds environment sensor startup settings as nullable protobuf fields and serialises them for
 * the sensor's startup command, with SamplesInAverage falling back to the shared Default value of
 * 5.
 */
using ProtoBuf;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class EnvironmentStartupParameters
{
    public JalvonoSensorId SensorId
    {
        get => IsEnabled == true ? JalvonoSensorId.Environment : JalvonoSensorId.SensorOff;
    }

    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }

    [ProtoMember(2)]
    public byte? SamplesInAverage { get; set; }

    public byte[] GetBytes(bool isLegacy = false)
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        binaryWriter.Write((byte)SensorId);

        // Legacy output is the single sensor id byte; otherwise a second byte carries the
        // averaging count, e.g. [id, 5] with the defaults.
        if (!isLegacy)
        {
            binaryWriter.Write(SamplesInAverage ?? Default.SamplesInAverage.Value);
        }

        return memoryStream.ToArray();
    }

    private static EnvironmentStartupParameters _default;

    public static EnvironmentStartupParameters Default
    {
        get
        {
            _default ??= new EnvironmentStartupParameters()
            {
                IsEnabled = true,
                SamplesInAverage = 5
            };

            return _default;
        }
    }
}

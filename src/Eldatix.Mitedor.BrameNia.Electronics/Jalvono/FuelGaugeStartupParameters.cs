/*
 * Holds the fuel gauge startup switch. Only IsEnabled is a protobuf member, so FuelGaugeConfig is
 * neither persisted by protobuf nor written by GetBytes.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055;
using ProtoBuf;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

[ProtoContract]
public class FuelGaugeStartupParameters
{
    private static FuelGaugeStartupParameters _default;

    public JalvonoSensorId SensorId
    {
        get => IsEnabled == true ? JalvonoSensorId.FuelGauge : JalvonoSensorId.SensorOff;
    }

    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }

    public Max17055Config FuelGaugeConfig { get; set; }

    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        // The command carries just the sensor id byte, which is SensorOff unless IsEnabled is
        // true.
        binaryWriter.Write((byte)SensorId);

        return memoryStream.ToArray();
    }

    public static FuelGaugeStartupParameters Default
    {
        get
        {
            // Created on first access and shared after that.
            if (_default == null)
            {
                _default = new FuelGaugeStartupParameters()
                {
                    IsEnabled = true,
                };
            }

            return _default;
        }
    }
}

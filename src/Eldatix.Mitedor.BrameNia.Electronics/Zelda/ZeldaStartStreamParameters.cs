/*
 * Encodes and decodes stream start parameters as a 32-bit sample period, a count byte, and one
 * byte per selected fuel gauge register value. BufferSize and IsUsingAverage are not part of the
 * bytes.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055;
using System.IO;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Zelda;

public class ZeldaStartStreamParameters : IStartStreamParameters
{
    public ushort BufferSize { get; set; }

    public uint SamplePeriodMilliseconds { get; set; }

    public bool IsUsingAverage { get; set; }

    public Max17055Config FuelGaugeConfig { get; set; }

    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        // For example, 100 ms with two selected values produces 4 + 1 + 2 = 7 bytes.
        binaryWriter.Write(SamplePeriodMilliseconds);
        binaryWriter.Write((byte)FuelGaugeConfig.SelectedValues.Count);
        foreach (Max17055RegisterValue value in FuelGaugeConfig.SelectedValues)
        {
            binaryWriter.Write((byte)value);
        }

        return memoryStream.ToArray();
    }

    public static ZeldaStartStreamParameters Create(params byte[] inputBytes)
    {
        var zeldaStartStreamParameters = new ZeldaStartStreamParameters();
        using var memoryStream = new MemoryStream(inputBytes);
        using var binaryReader = new BinaryReader(memoryStream);

        zeldaStartStreamParameters.SamplePeriodMilliseconds = binaryReader.ReadUInt32();
        byte fuelGaugeConfigCount = binaryReader.ReadByte();
        // ReadBytes returns fewer bytes when the input is short, so the list can hold fewer values
        // than the count byte states.
        byte[] fuelGaugeConfigValues = binaryReader.ReadBytes(fuelGaugeConfigCount);
        // Each byte becomes one register value, in order.
        zeldaStartStreamParameters.FuelGaugeConfig = new Max17055Config(
            0.02,
            fuelGaugeConfigValues.Cast<Max17055RegisterValue>().ToList()
        );
        return zeldaStartStreamParameters;
    }
}

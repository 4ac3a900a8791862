/*
 * Holds the settings for starting a Box2 stream: the AD7730 mode, filter and DAC registers, a
 * buffer size and two per-channel sample counts. GetBytes and Create must use the same field
 * order: mode, filter, DAC, one buffer-size byte, then two little-endian uint32 counts. Create
 * reads 2, 3 and 1 bytes for the three registers, so the whole message is 15 bytes when the
 * register encodings match those lengths.
 */
using System.Text.Json.Serialization;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Ad7730;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

public class Box2StartStreamParameters : IStartStreamParameters
{
    /// <summary>
    /// Only indices 0 and 1 are written and read, so this array needs at least two elements.
    /// </summary>
    public uint[] SamplesChannel { get; set; } = [32, 32];

    public int BufferSize { get; set; } = 32;

    public FilterRegister StrainGaugeFilterRegister { get; set; } = new() { SF = 480, SKIP = true };

    public ModeRegister StrainGaugeModeRegister { get; set; } = new()
    {
        MD = OperatingMode.ContinuousConversionMode, WL = true, HIREF = true, RN = InputRange.Millivolts10,
    };

    public DacRegister StrainGaugeDacRegister { get; set; } = new();

    /// <summary>
    /// Derived from the filter register each time it is read, so changing SF changes the rate.
    /// </summary>
    public double SampleRate => StrainGaugeFilterRegister.GetSampleRate();
    
    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);
        binaryWriter.Write(StrainGaugeModeRegister.GetBytes());
        binaryWriter.Write(StrainGaugeFilterRegister.GetBytes());
        binaryWriter.Write(StrainGaugeDacRegister.GetBytes());
        // The cast keeps only the low 8 bits, so a BufferSize of 300 is sent as 44, and Create
        // reads it back as a value from 0 to 255.
        binaryWriter.Write((byte)BufferSize);
        binaryWriter.Write(SamplesChannel[0]);
        binaryWriter.Write(SamplesChannel[1]);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Input bytes beyond the 15 expected are ignored. If the input is too short, ReadByte or
    /// ReadUInt32 throws EndOfStreamException, while ReadBytes just returns fewer bytes.
    /// </summary>
    public static Box2StartStreamParameters Create(params byte[] inputBytes)
    {
        var startStreamParameters = new Box2StartStreamParameters();
        using var memoryStream = new MemoryStream(inputBytes);
        using var binaryReader = new BinaryReader(memoryStream);
        startStreamParameters.StrainGaugeModeRegister = ModeRegister.Create(binaryReader.ReadBytes(2));
        startStreamParameters.StrainGaugeFilterRegister = FilterRegister.Create(binaryReader.ReadBytes(3));
        startStreamParameters.StrainGaugeDacRegister = DacRegister.Create(binaryReader.ReadBytes(1));
        startStreamParameters.BufferSize = binaryReader.ReadByte();
        startStreamParameters.SamplesChannel[0] = binaryReader.ReadUInt32();
        startStreamParameters.SamplesChannel[1] = binaryReader.ReadUInt32();
        return startStreamParameters;
    }
}

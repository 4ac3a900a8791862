/*
 * Holds the start-stream settings for two AD7730 strain gauge channels and turns them into a byte
 * block and back. GetBytes writes each channel in order: its mode, filter and DAC register bytes,
 * then its sample count. Create reads that layout back, so the two methods must keep the same
 * field order. StreamingMode is not part of the bytes.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Bender;

using System.IO;
using System.Linq;

using Mitedor.BrameNia.Electronics.Sensors.Ad7730;

public class BenderStartStreamParameters : IStartStreamParameters
{

    private const int NumberOfChannels = 2;

    /// <summary>
    /// Index 0 and 1 match the channel index used by the register arrays; each channel defaults to
    /// 32 samples.
    /// </summary>
    public uint[] SamplesChannel { get; set; } = [32, 32];

    /// <summary>
    /// Only channel 0's filter register sets the rate, so a different filter on channel 1 does not
    /// change this value.
    /// </summary>
    public double SampleRate => StrainGaugeFilterRegister[0].GetSampleRate();

    /// <summary>
    /// The minimum number of samples of both channels
    /// </summary>
    public int BufferSize => (int)SamplesChannel.Where(s => s != 0).Min();

    public ModeRegister[] StrainGaugeModeRegister { get; set; } =
    {
        new()
        {
            MD = OperatingMode.ContinuousConversionMode,
            WL = true,
            HIREF = true,
            RN = InputRange.Millivolts10,
        },
        new()
        {
            MD = OperatingMode.ContinuousConversionMode,
            WL = true,
            HIREF = true,
            RN = InputRange.Millivolts10,
        }
    };

    public FilterRegister[] StrainGaugeFilterRegister { get; set; } =
    {
        new() { SF = 480, SKIP = true }, new() { SF = 480, SKIP = true }
    };

    public DacRegister[] StrainGaugeDacRegister { get; set; } =
    {
        new(), new()
    };

    public BenderStreamingMode StreamingMode { get; set; }

    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var outStream = new BinaryWriter(memoryStream);

        for (var i = 0; i < NumberOfChannels; i++)
        {
            outStream.Write(StrainGaugeModeRegister[i].GetBytes());
            outStream.Write(StrainGaugeFilterRegister[i].GetBytes());
            outStream.Write(StrainGaugeDacRegister[i].GetBytes());
            // SamplesChannel holds uint, so the 4-byte little-endian overload is used, which
            // matches ReadUInt32 in Create.
            outStream.Write(SamplesChannel[i]);
        }

        return memoryStream.ToArray();
    }

    public static BenderStartStreamParameters Create(params byte[] inputBytes)
    {
        // Starts from the defaults and then overwrites every channel's registers and sample count.
        var creationObject = new BenderStartStreamParameters();

        using var memoryStream = new MemoryStream(inputBytes);
        using var inStream = new BinaryReader(memoryStream);
        // Each channel takes 2 + 3 + 1 + 4 = 10 bytes, so 20 in all; ReadUInt32 throws
        // EndOfStreamException if the input runs out.
        for (var i = 0; i < NumberOfChannels; i++)
        {
            creationObject.StrainGaugeModeRegister[i] = ModeRegister.Create(inStream.ReadBytes(2));
            creationObject.StrainGaugeFilterRegister[i] = FilterRegister.Create(inStream.ReadBytes(3));
            creationObject.StrainGaugeDacRegister[i] = DacRegister.Create(inStream.ReadBytes(1));
            creationObject.SamplesChannel[i] = inStream.ReadUInt32();
        }

        return creationObject;
    }
}

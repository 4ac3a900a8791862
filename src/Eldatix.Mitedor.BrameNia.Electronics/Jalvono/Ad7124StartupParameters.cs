/*
 * Holds AD7124 startup settings as nullable protobuf fields and serialises them into the sensor's
 * command bytes, falling back field by field to the shared Default instance. SampleRate derives
 * the expected output rate through CalculateSampleRate from the power mode and from channel 0's Fs
 * and filter type.
 */
using ProtoBuf;
using System.IO;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class Ad7124StartupParameters
{
    public JalvonoSensorId SensorId
    {
        get => IsEnabled == true ? JalvonoSensorId.Ad7124 : JalvonoSensorId.SensorOff;
    }

    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }
    [ProtoMember(3)]
    public ushort? BufferSize { get; set; }

    [ProtoMember(4)]
    public Ad7124PowerMode? PowerMode { get; set; }

    [ProtoMember(5)]
    public ushort? ExponentialMovingAverage { get; set; }
    /// <summary>
    /// Only channel 0 is used; when ChannelSettings is null, Fs and the filter type come from
    /// Default's first channel, which is Ad7124ChannelSettings.Default.
    /// </summary>
    public double SampleRate { get => CalculateSampleRate(PowerMode ?? Default.PowerMode.Value, ChannelSettings?[0].Fs ?? Default.ChannelSettings[0].Fs.Value, ChannelSettings?[0].FilterType ?? Default.ChannelSettings[0].FilterType.Value); }

    [ProtoMember(7)]
    public Ad7124ChannelSettings[] ChannelSettings { get; set; }

    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        // Layout is the sensor id byte, a two-byte BufferSize, the power mode byte, a two-byte
        // ExponentialMovingAverage, then each channel's own bytes in array order, which with the
        // defaults gives four channel blocks.
        binaryWriter.Write((byte)SensorId);
        binaryWriter.Write(BufferSize ?? Default.BufferSize.Value);
        binaryWriter.Write((byte)(PowerMode ?? Default.PowerMode.Value));
        binaryWriter.Write(ExponentialMovingAverage ?? Default.ExponentialMovingAverage.Value);

        foreach (var channelSetting in ChannelSettings ?? Default.ChannelSettings)
        {
            binaryWriter.Write(channelSetting.GetBytes());
        }

        return memoryStream.ToArray();
    }

    public static double CalculateSampleRate(Ad7124PowerMode powerMode, ushort fs, Ad7124FilterType filterType)
    {
        // The per-mode constant divides the conversion time below; unknown modes are treated as
        // High.
        var mclk = powerMode switch
        {
            Ad7124PowerMode.High => 614.4,
            Ad7124PowerMode.Medium => 153.6,
            Ad7124PowerMode.Low => 76.8,
            _ => 614.4
        };

        // Used only by the fast-settling filters, e.g. Sinc4FastSettling at Medium power gives ((4
        // + 16 - 1) * 32 * fs + 30) / 153.6.
        var postFilterIndex = powerMode switch
        {
            Ad7124PowerMode.High => 16,
            Ad7124PowerMode.Medium => 16,
            Ad7124PowerMode.Low => 8,
            _ => 16
        };

        // The sinc formulas scale with fs: High power, Sinc4 and fs 1 give (128 + 30) / 614.4 ≈
        // 0.257 and a rate of 1000 / 0.257 ≈ 3889. The Post filters use fixed times, so Post25
        // gives about 23.9 whatever fs is.
        var convTime = filterType switch
        {
            Ad7124FilterType.Sinc4 => (128 * fs + 30) / mclk,
            Ad7124FilterType.Sinc3 => (96 * fs + 30) / mclk,
            Ad7124FilterType.Sinc4FastSettling => ((4 + postFilterIndex - 1) * 32 * fs + 30) / mclk,
            Ad7124FilterType.Sinc3FastSettling => ((3 + postFilterIndex - 1) * 32 * fs + 30) / mclk,
            Ad7124FilterType.Post27_27 => 38.498,
            Ad7124FilterType.Post25 => 41.831,
            Ad7124FilterType.Post20 => 51.831,
            Ad7124FilterType.Post16_7 => 61.831,
            _ => (128 * fs + 30) / mclk
        };

        return 1000 / convTime;
    }

    private static Ad7124StartupParameters _default;

    public static Ad7124StartupParameters Default
    {
        get
        {
            _default ??= new Ad7124StartupParameters()
            {
                IsEnabled = true,
                BufferSize = 4,
                PowerMode = Ad7124PowerMode.Medium,
                ExponentialMovingAverage = 0,
                ChannelSettings =
                [
                    Ad7124ChannelSettings.Default,
                    Ad7124ChannelSettings.Default,
                    Ad7124ChannelSettings.Default,
                    Ad7124ChannelSettings.Default
                ]
            };

            return _default;
        }
    }
}

/*
 * Holds the settings sent to start a stream and converts them to and from a little-endian byte
 * layout. The layout is a rounded ushort sample rate, a byte buffer size, one byte per channel
 * flag (flattened in order), then a ushort cutoff. With the default 3+2 channel shape this is 10
 * bytes. GetBytes and Create use the same field order.
 */
using System.IO;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box1;

/// <summary>
/// Start stream parameters class
/// </summary>
public class Box1StartStreamParameters : IStartStreamParameters
{

    public int BufferSize { get; set; } = 128;

    public double SampleRate { get; set; } = 1600;

    public ushort FilterCutoffFrequency { get; set; } = 400; // Hz

    public bool[][] EnabledAccelerometerChannels { get; set; } =
        new[]
        {
            new[] { true, true, true },
            new[] { true, true }
        };

    /// <summary>
    /// Get bytes from start stream parameters
    /// </summary>
    /// <returns></returns>
    public byte[] GetBytes()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((ushort)System.Math.Round(SampleRate));
        // Values above 255 wrap when cast; the default 128 fits.
        bw.Write((byte)BufferSize);
        foreach (var isEnabled in EnabledAccelerometerChannels.SelectMany(boolArray => boolArray))
        {
            bw.Write((byte)(isEnabled ? 1 : 0));
        }

        bw.Write(FilterCutoffFrequency);
        return ms.ToArray();
    }

    public static Box1StartStreamParameters Create(params byte[] inputBytes)
    {
        var instance = new Box1StartStreamParameters();

        using var ms = new MemoryStream(inputBytes);
        using var br = new BinaryReader(ms);
        // The rate travels as a whole number, so any fraction is lost on a round trip.
        instance.SampleRate = br.ReadUInt16();
        instance.BufferSize = br.ReadByte();
        // Flags are read into the default 3+2 shape, so input must carry five flag bytes.
        // ReadBoolean treats any nonzero byte as true, and short input throws
        // EndOfStreamException.
        for (var i = 0; i < instance.EnabledAccelerometerChannels.Length; i++)
        {
            for (var j = 0; j < instance.EnabledAccelerometerChannels[i].Length; j++)
            {
                instance.EnabledAccelerometerChannels[i][j] = br.ReadBoolean();
            }
        }

        instance.FilterCutoffFrequency = br.ReadUInt16();
        return instance;
    }
}

/*
 * Holds the Box3 stream start settings and converts them to and from a 7-byte little-endian
 * layout: a uint32 sample period in milliseconds, a ushort buffer size, and one byte for the
 * averaging flag.
 */
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box3;

public class Box3StartStreamParameters : IStartStreamParameters
{
    /// <summary>
    /// The defaults are one sample per buffer, a 1000 ms period, and averaging enabled.
    /// </summary>
    public ushort BufferSize { get; set; } = 1;
    public uint SamplePeriodMilliseconds { get; set; } = 1000;

    public bool IsUsingAverage { get; set; } = true;
    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);
        binaryWriter.Write(SamplePeriodMilliseconds);
        binaryWriter.Write(BufferSize);
        binaryWriter.Write((byte)(IsUsingAverage ? 1 : 0));
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Input shorter than 7 bytes makes BinaryReader throw EndOfStreamException.
    /// </summary>
    public static Box3StartStreamParameters Create(params byte[] inputBytes)
    {
        var startStreamParameters = new Box3StartStreamParameters();
        using var memoryStream = new MemoryStream(inputBytes);
        using var binaryReader = new BinaryReader(memoryStream);
        startStreamParameters.SamplePeriodMilliseconds = binaryReader.ReadUInt32();
        startStreamParameters.BufferSize = binaryReader.ReadUInt16();
        // Any byte other than 1 reads as false, so 0 and 2 both turn averaging off.
        startStreamParameters.IsUsingAverage = binaryReader.ReadByte() == 1;
        return startStreamParameters;
    }
}

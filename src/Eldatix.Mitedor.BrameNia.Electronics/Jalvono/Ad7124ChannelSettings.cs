/*
 * Holds optional settings for one AD7124 channel with numbered protobuf members, and packs them
 * into a fixed binary record in which any unset value is taken from Default.
 */
using ProtoBuf;
using System.IO;

namespace Eldatix.Mitedor.BrameNia.Electronics.Jalvono;

[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
public class Ad7124ChannelSettings
{
    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }

    [ProtoMember(2)]
    public bool? IsBipolar { get; set; }

    [ProtoMember(3)]
    public bool? IsBurnoutDetectionEnabled { get; set; }

    [ProtoMember(4)]
    public Ad7124ReferenceSource? ReferenceSource { get; set; }

    [ProtoMember(5)]
    public Ad7124PgaGain? PgaGain { get; set; }

    [ProtoMember(6)]
    public Ad7124FilterType? FilterType { get; set; }

    [ProtoMember(7)]
    public bool? IsReject60Hz { get; set; }

    [ProtoMember(8)]
    public ushort? Fs { get; set; }

    /// <summary>
    /// Writes nine bytes in a fixed order: three booleans of one byte each, three enum values cast
    /// to one byte each, another boolean, and then Fs as two little-endian bytes.
    /// </summary>
    public byte[] GetBytes()
    {
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);

        // Each access to Default builds a new object, so it is read once here, and every one of
        // its properties is non-null, which makes each .Value below valid.
        var settings = Default;

        binaryWriter.Write(IsEnabled ?? settings.IsEnabled.Value);
        binaryWriter.Write(IsBipolar ?? settings.IsBipolar.Value);
        binaryWriter.Write(IsBurnoutDetectionEnabled ?? settings.IsBurnoutDetectionEnabled.Value);
        binaryWriter.Write((byte)(ReferenceSource ?? settings.ReferenceSource.Value));
        binaryWriter.Write((byte)(PgaGain ?? settings.PgaGain.Value));
        binaryWriter.Write((byte)(FilterType ?? settings.FilterType.Value));
        binaryWriter.Write(IsReject60Hz ?? settings.IsReject60Hz.Value);
        binaryWriter.Write(Fs ?? settings.Fs.Value);

        return memoryStream.ToArray();
    }

    /// <summary>
    /// A fresh instance on each call means callers can change it without affecting later defaults;
    /// for example, an unset Fs is written by GetBytes as 12, giving the bytes 0x0C 0x00.
    /// </summary>
    public static Ad7124ChannelSettings Default => new()
    {
        IsEnabled = true,
        IsBipolar = true,
        IsBurnoutDetectionEnabled = true,
        ReferenceSource = Ad7124ReferenceSource.AVdd,
        PgaGain = Ad7124PgaGain.Level4,
        FilterType = Ad7124FilterType.Sinc4FastSettling,
        IsReject60Hz = false,
        Fs = 12,
    };
}

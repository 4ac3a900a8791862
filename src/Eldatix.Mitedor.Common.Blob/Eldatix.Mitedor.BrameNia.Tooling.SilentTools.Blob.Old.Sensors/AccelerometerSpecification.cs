/*
 * Protobuf contract for an accelerometer's settings, including calibration presets and per-channel
 * settings. Nullable members stay null when a field is absent from the data. The ProtoMember
 * numbers are the wire tags, so changing one breaks reading data that is already stored.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

[ProtoContract]
public class AccelerometerSpecification
{
    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }

    [ProtoMember(2)]
    public float? MaxG { get; set; }

    [ProtoMember(3)]
    public double[] RotationAngles { get; set; }

    [ProtoMember(4)]
    public List<CalibrationSetting> CalibrationFactors { get; set; }

    [ProtoMember(5)]
    public List<SensorChannelSpecification> Channels { get; set; }

    [ProtoMember(6)]
    public float? SampleRate { get; set; }

    [ProtoMember(7)]
    public ushort? NumberOfSamplesPerPacket { get; set; }

    [ProtoMember(8)]
    public float? LowPassFilterCutoffFrequency { get; set; }

    /// <summary>
    /// Picks an entry in CalibrationFactors. TryGetCurrentCalibrationSetting reads null as 0, and
    /// falls back to 0 when the value is at or past the list's Count.
    /// </summary>
    [ProtoMember(9)]
    public int? CurrentCalibrationFactorsIndex { get; set; }

    [ProtoMember(10)]
    public int? BitResolution { get; set; }
}

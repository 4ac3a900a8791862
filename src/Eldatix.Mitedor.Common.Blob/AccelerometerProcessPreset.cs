/*
 * Holds a named preset of surface roughness and vibration thresholds for protobuf serialization.
 * Each threshold is kept as a nullable integer field and exposed as a double. Every double
 * property goes through GetValue and SetValue, which use NumberOperations.Map to scale between the
 * stored range 0..8191 and the fraction range 0..1. The two insert duration values are plain
 * integers serialized as they are.
 */
using System;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Preset for a shim. Values stored as 13 bits integers.
/// </summary>
[ProtoBuf.ProtoContract]
[ProtoBuf.CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
public class AccelerometerProcessPreset
{
    /// <summary>
    /// As default, all values serialized should contain 13 bits.
    /// </summary>
    private const byte DEFAULT_NUMBER_OF_BITS_PER_FIELD = 13;
    /// <summary>
    /// Largest stored integer, 2^13 - 1 = 8191. The static constructor sets it before any property
    /// can scale a value.
    /// </summary>
    private static readonly int _MaxRange;

    /// <summary>
    /// Only these private int? fields carry protobuf tags, so the scaled integers go onto the wire
    /// and the double properties do not; a field left null is omitted.
    /// </summary>
    [ProtoBuf.ProtoMember(3)] private int? _SurfaceRoughnessDisplayMinimum;
    [ProtoBuf.ProtoMember(4)] private int? _SurfaceRoughnessDisplayMaximum;
    [ProtoBuf.ProtoMember(5)] private int? _SurfaceRoughnessFinishing;
    [ProtoBuf.ProtoMember(6)] private int? _SurfaceRoughnessMedium;
    [ProtoBuf.ProtoMember(7)] private int? _SurfaceRoughnessRoughing;
    [ProtoBuf.ProtoMember(8)] private int? _VibrationLevelDisplayMinimum;
    [ProtoBuf.ProtoMember(9)] private int? _VibrationLevelDisplayMaximum;
    [ProtoBuf.ProtoMember(10)] private int? _VibrationLevelAcceptable;
    [ProtoBuf.ProtoMember(11)] private int? _VibrationLevelNotAcceptable;

    static AccelerometerProcessPreset()
    {
        // 2^13 is 8192 and is exact as a double, so the cast loses nothing and subtracting 1 gives
        // 8191.
        _MaxRange = (int)System.Math.Pow(2, DEFAULT_NUMBER_OF_BITS_PER_FIELD) - 1;
    }

    /// <summary>
    /// Name
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public string Name { get; set; }

    /// <summary>
    /// Reads and writes a fraction in 0..1; the integer field behind it holds the scaled value.
    /// </summary>
    public double SurfaceRoughnessDisplayMinimum
    {
        get => GetValue(_SurfaceRoughnessDisplayMinimum);
        set => SetValue(ref _SurfaceRoughnessDisplayMinimum, value);
    }

    public double SurfaceRoughnessDisplayMaximum
    {
        get => GetValue(_SurfaceRoughnessDisplayMaximum);
        set => SetValue(ref _SurfaceRoughnessDisplayMaximum, value);
    }

    public double SurfaceRoughnessFinishing
    {
        get => GetValue(_SurfaceRoughnessFinishing);
        set => SetValue(ref _SurfaceRoughnessFinishing, value);
    }

    public double SurfaceRoughnessMedium
    {
        get => GetValue(_SurfaceRoughnessMedium);
        set => SetValue(ref _SurfaceRoughnessMedium, value);
    }

    public double SurfaceRoughnessRoughing
    {
        get => GetValue(_SurfaceRoughnessRoughing);
        set => SetValue(ref _SurfaceRoughnessRoughing, value);
    }

    public double VibrationLevelDisplayMinimum
    {
        get => GetValue(_VibrationLevelDisplayMinimum);
        set => SetValue(ref _VibrationLevelDisplayMinimum, value);
    }

    public double VibrationLevelDisplayMaximum
    {
        get => GetValue(_VibrationLevelDisplayMaximum);
        set => SetValue(ref _VibrationLevelDisplayMaximum, value);
    }

    public double VibrationLevelAcceptable
    {
        get => GetValue(_VibrationLevelAcceptable);
        set => SetValue(ref _VibrationLevelAcceptable, value);
    }

    public double VibrationLevelNotAcceptable
    {
        get => GetValue(_VibrationLevelNotAcceptable);
        set => SetValue(ref _VibrationLevelNotAcceptable, value);
    }

    /// <summary>
    /// Stored unscaled, unlike the double thresholds above.
    /// </summary>
    [ProtoBuf.ProtoMember(12)]
    public int? InsertDurationSecondsWarning { get; set; }

    [ProtoBuf.ProtoMember(13)]
    public int? InsertDurationSecondsWarningOver { get; set; }

    private static double GetValue(int? field)
    {
        // A null field reads as 0, so an unset threshold reports 0.0, while a stored 8191 reports
        // 1.0.
        return NumberOperations.Map(field ?? 0, 0, _MaxRange, 0.0, 1.0);
    }

    private static void SetValue(ref int? field, double value)
    {
        // Scales a fraction back onto 0..8191, so writing 1.0 stores 8191 and writing 0.0 stores
        // 0; after any write the field is no longer null.
        field = NumberOperations.Map(value, 0, 1, 0, _MaxRange);
    }
}

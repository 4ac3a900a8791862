/*
 * Holds one named process preset that protobuf-net serialises by field number. Nine display and
 * threshold values are kept as nullable ints but exposed as doubles. Each of these properties
 * converts through NumberOperations.Map between the stored 0 to 8191 range and 0.0 to 1.0, so
 * precision is limited to the integer step. The other properties are stored as given.
 */
using ProtoBuf;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

// In the namespace that its users (the old blob, the backend's tool representations, the pages) all see.
namespace Eldatix.Mitedor.BrameNia.Tooling;

[ProtoContract]
public class ProcessPreset
{
    /// <summary>
    /// 8191 is 2^13 − 1, the largest value a 13-bit field holds.
    /// </summary>
    private static readonly int _MaxRange = 8191;
    private const byte DEFAULT_NUMBER_OF_BITS_PER_FIELD = 13; //  8191

    [ProtoMember(1)]
    public string? Name { get; set; }

    [ProtoMember(2)] public CuttingHeadType? CuttingHeadTypeOverride { get; set; }

    /// <summary>
    /// These stay null until their setter runs. The getter reads null as 0, so an unset value and a
    /// stored 0 both read back as the bottom of the range.
    /// </summary>
    [ProtoMember(3)] private int? _SurfaceRoughnessDisplayMinimum;
    [ProtoMember(4)] private int? _SurfaceRoughnessDisplayMaximum;
    [ProtoMember(5)] private int? _SurfaceRoughnessFinishing;
    [ProtoMember(6)] private int? _SurfaceRoughnessMedium;
    [ProtoMember(7)] private int? _SurfaceRoughnessRoughing;
    [ProtoMember(8)] private int? _VibrationLevelDisplayMinimum;
    [ProtoMember(9)] private int? _VibrationLevelDisplayMaximum;
    [ProtoMember(10)] private int? _VibrationLevelAcceptable;
    [ProtoMember(11)] private int? _VibrationLevelNotAcceptable;

    public double SurfaceRoughnessDisplayMinimum { get => GetValue(_SurfaceRoughnessDisplayMinimum); set => SetValue(ref _SurfaceRoughnessDisplayMinimum, value); }
    public double SurfaceRoughnessDisplayMaximum { get => GetValue(_SurfaceRoughnessDisplayMaximum); set => SetValue(ref _SurfaceRoughnessDisplayMaximum, value); }
    public double SurfaceRoughnessFinishing { get => GetValue(_SurfaceRoughnessFinishing); set => SetValue(ref _SurfaceRoughnessFinishing, value); }
    public double SurfaceRoughnessMedium { get => GetValue(_SurfaceRoughnessMedium); set => SetValue(ref _SurfaceRoughnessMedium, value); }
    public double SurfaceRoughnessRoughing { get => GetValue(_SurfaceRoughnessRoughing); set => SetValue(ref _SurfaceRoughnessRoughing, value); }
    public double VibrationLevelDisplayMinimum { get => GetValue(_VibrationLevelDisplayMinimum); set => SetValue(ref _VibrationLevelDisplayMinimum, value); }
    public double VibrationLevelDisplayMaximum { get => GetValue(_VibrationLevelDisplayMaximum); set => SetValue(ref _VibrationLevelDisplayMaximum, value); }
    public double VibrationLevelAcceptable { get => GetValue(_VibrationLevelAcceptable); set => SetValue(ref _VibrationLevelAcceptable, value); }
    public double VibrationLevelNotAcceptable { get => GetValue(_VibrationLevelNotAcceptable); set => SetValue(ref _VibrationLevelNotAcceptable, value); }

    [ProtoMember(12)] public int? InsertDurationSecondsWarning { get; set; }
    [ProtoMember(13)] public int? InsertDurationSecondsWarningOver { get; set; }

    // The strain preset's values (StrainProcessPreset), shown and edited with the others; not in the old blob.
    public double LoadDisplayMaximum { get; set; }
    /// <summary>
    /// Like LoadDisplayMaximum, this has no ProtoMember attribute, so protobuf-net does not
    /// serialise it and it reads 0 after deserialising.
    /// </summary>
    public double ForceDisplayMaximum { get; set; }

    private double GetValue(int? field)
    {
        return NumberOperations.Map(field ?? 0, 0, _MaxRange, 0.0, 1.0);
    }

    private void SetValue(ref int? field, double value)
    {
        // The cast drops any fraction Map returns, so a value that does not fall on an integer
        // step does not read back exactly. Every set leaves the field non-null, even for 0.0.
        field = (int)NumberOperations.Map(value, 0.0, 1.0, 0, _MaxRange);
    }
}

/*
 * Holds a named strain preset for protobuf serialization. The load display maximum is kept as a
 * nullable 13-bit integer and exposed as a fraction in 0..1. The force display maximum is a plain
 * integer.
 */
using System;
using static Eldatix.Mitedor.Common.Math.NumberOperations;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Preset for a shim. Values stored as 13 bits integers.
/// </summary>
[ProtoBuf.ProtoContract]
[ProtoBuf.CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
public class StrainProcessPreset
{
    /// <summary>
    /// As default, all values serialized should contain 13 bits.
    /// </summary>
    private const byte DEFAULT_NUMBER_OF_BITS_PER_FIELD = 13;
    /// <summary>
    /// Equals 2^13 - 1 = 8191, the stored value that reads back as 1.0.
    /// </summary>
    private static readonly int _MaxRange;

    [ProtoBuf.ProtoMember(2)] private int? _LoadDisplayMaximum;

    static StrainProcessPreset()
    {
        _MaxRange = (int)System.Math.Pow(2, DEFAULT_NUMBER_OF_BITS_PER_FIELD) - 1;
    }

    /// <summary>
    /// Name
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public string Name { get; set; }

    public double LoadDisplayMaximum
    {
        get => GetValue(_LoadDisplayMaximum);
        set => SetValue(ref _LoadDisplayMaximum, value);
    }

    [ProtoBuf.ProtoMember(3)]
    public int? ForceDisplayMaximum { get; set; }

    private static double GetValue(int? field)
    {
        // A null field reads as 0.0.
        return (field ?? 0).Map(0, _MaxRange, 0.0, 1.0);
    }

    private static void SetValue(ref int? field, double value)
    {
        // Throws for fractions outside [0, 1] before scaling, so valid writes through this setter
        // land within 0..8191.
        if (value > 1D || value < 0D)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value must be in the interval [0, 1]");
        }
        field = (int)value.Map(0, 1, 0, _MaxRange);
    }
}

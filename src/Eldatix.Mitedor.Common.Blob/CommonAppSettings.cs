namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// These settings are used with all parts of the Sputnik program.
/// </summary>
[ProtoBuf.ProtoContract]
[ProtoBuf.CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
public class CommonAppSettings
{
    [ProtoBuf.ProtoMember(1)]
    public float? LoadMaximum { get; set; }

    [ProtoBuf.ProtoMember(2)]
    public float? TemperatureMaximum { get; set; }

    [ProtoBuf.ProtoMember(3)]
    public float? CoolantPressureMaximum { get; set; }

    [ProtoBuf.ProtoMember(4)]
    public string AdapterName { get; set; }

    [ProtoBuf.ProtoMember(5)]
    public double? InCutSensitivity { get; set; }

    [ProtoBuf.ProtoMember(6)]
    public bool? IsCombinedAppSettings { get;set; }

    /// <summary>
    /// Transducer to insert distance in mm
    /// Leave empty for no distance correction
    /// </summary>
    [ProtoBuf.ProtoMember(7)]
    public float? AdapterLength { get; set; }
}

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Used to contain both Accelerometer and Strain data in Sputnik Master containers.
/// </summary>
[ProtoBuf.ProtoContract]
[ProtoBuf.CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
public class CombinedAppSettings
{
    [ProtoBuf.ProtoMember(1)]
    public AccelerometerAppSettings Accelerometer { get; set; }

    [ProtoBuf.ProtoMember(2)]
    public StrainSourceAppSettings StrainSource { get; set; }
}

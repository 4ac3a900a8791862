using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Defines the Sputnik Strain appliaction specific settings.
/// </summary>
[ProtoBuf.ProtoContract]
[ProtoBuf.CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
public class StrainSourceAppSettings
{

    /// <summary>
    /// List of shim presets.
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public List<StrainProcessPreset> ProcessPresets { get; set; }
}

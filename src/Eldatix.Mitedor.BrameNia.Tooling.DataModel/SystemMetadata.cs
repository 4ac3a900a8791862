/*
 * Protobuf contract naming the software, its semantic version, the operating system and the
 * device.
 */
using NuGet.Versioning;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class SystemMetadata
  {
    /// <summary>
    /// Reads null when no version is set; the setter uses SemanticVersion.Parse, which throws on
    /// invalid text instead of clearing the version.
    /// </summary>
    [ProtoMember( 1 )]
    public string SoftwareVersionString
    {
      get => SoftwareVersion?.ToNormalizedString();
      set => SoftwareVersion = SemanticVersion.Parse( value );
    }
    
    public SemanticVersion SoftwareVersion { get; set; }

    [ProtoMember( 2 )]
    public string OperatingSystem { get; set; }

    [ProtoMember( 3 )]
    public string DeviceId { get; set; }

    [ProtoMember( 4 )]
    public string SoftwareName { get; set; }

    [ProtoMember( 5 )]
    public string DeviceName { get; set; }
  }
}

/*
 * Protobuf contract describing one sensor's electronics: identifiers, hardware and firmware
 * versions, child and network addresses, stream start bytes and an optional blob.
 */
using NuGet.Versioning;
using ProtoBuf;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class ElectronicMetadata
  {
    /// <summary>
    /// E.g. MEMS.
    /// </summary>
    [ProtoMember( 1 )]
    public string ElectronicType { get; set; }

    /// <summary>
    /// Unique identifier for connector/sensor as defined by sensor manufacturer.
    /// </summary>
    [ProtoMember( 2 )]
    public string DeviceId { get; set; }

    [ProtoMember( 3 )]
    public string HardwareVersion { get; set; }

    /// <summary>
    /// Carries FirmwareVersion on the wire as a normalized string; text that
    /// SemanticVersion.TryParse rejects, including null or empty, clears FirmwareVersion, which
    /// then reads back as an empty string.
    /// </summary>
    [ProtoMember( 4 )]
    public string FirmwareVersionString
    {
      get => FirmwareVersion?.ToNormalizedString() ?? string.Empty;
      set
      {
        if ( SemanticVersion.TryParse( value ?? string.Empty, out var parsedValue ) )
        {
          FirmwareVersion = parsedValue;
        }
        else
        {
          FirmwareVersion = null;
        }
      }
    }

    /// <summary>
    /// Not serialized itself; it round-trips only through FirmwareVersionString.
    /// </summary>
    public SemanticVersion FirmwareVersion { get; set; }

    /// <summary>
    /// Optional blob containing custom information about the sensor.
    /// </summary>
    [ProtoMember( 5 )]
    public BlobContainer Blob { get; set; }

    /// <summary>
    /// Packed encoding writes all addresses in one length-delimited field.
    /// </summary>
    [ProtoMember( 6, IsPacked = true )]
    public int[] ChildNodeAddresses { get; set; }

    [ProtoMember( 7 )]
    public int? NetworkAddress { get; set; }

    [ProtoMember( 8, IsPacked = true )]
    public byte[] StartStreamParameters { get; set; }
  }
}

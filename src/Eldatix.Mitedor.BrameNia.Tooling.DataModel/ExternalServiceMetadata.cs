/*
 * Protobuf contract wrapping the list of external service descriptions, initialized empty so new
 * instances can be added to directly.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

[ProtoContract]
[CompatibilityLevel( CompatibilityLevel.Level300 )]
public class ExternalServiceMetadata
{
  [ProtoMember( 1 )]
  public IList<ExternalServiceDescription> ExternalServices { get; set; } = new List<ExternalServiceDescription>();
}

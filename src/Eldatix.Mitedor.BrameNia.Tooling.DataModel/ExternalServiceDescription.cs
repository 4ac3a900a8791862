/*
 * Protobuf contract for one external service: optional instance and type GUIDs, a display name,
 * and channel mappings starting as an empty list.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

[ProtoContract]
[CompatibilityLevel( CompatibilityLevel.Level300 )]
public class ExternalServiceDescription
{
  [ProtoMember( 1 )]
  public Guid? InstanceId { get; set; }

  [ProtoMember( 2 )]
  public Guid? ExternalServiceType { get; set; }

  [ProtoMember( 3 )]
  public string DisplayName { get; set; }

  [ProtoMember( 4 )]
  public IList<ChannelMapping> ChannelMappings { get; set; } = new List<ChannelMapping>();
}

using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class ToolMetadata
  {
    [ProtoMember( 1 )]
    public Guid? ToolTypeId { get; set; }

    /// <summary>
    /// Typically the mechanical serial number.
    /// </summary>
    [ProtoMember( 2 )]
    public string SerialNumber { get; set; }

    [ProtoMember( 3 )]
    public string ProductCode { get; set; }

    [ProtoMember( 4 )]
    public DateTime? ProductionDate { get; set; }

    /// <summary>
    /// Name of tool.
    /// </summary>
    [ProtoMember( 5 )]
    public string ToolName { get; set; }

    /// <summary>
    /// Tool specific bytes.
    /// </summary>
    [ProtoMember( 7, IsPacked = true )]
    public byte[] SpecificBytes { get; set; }

    /// <summary>
    /// Address of root node, usually gateway.
    /// </summary>
    [ProtoMember( 8 )]
    public int? RootNodeAddress { get; set; }

    /// <summary>
    /// Electronics modules composing the tool in a graph structure.
    /// </summary>
    [ProtoMember( 6 )]
    public IList<ElectronicMetadata> Electronics { get; set; } = new List<ElectronicMetadata>();
  }
}

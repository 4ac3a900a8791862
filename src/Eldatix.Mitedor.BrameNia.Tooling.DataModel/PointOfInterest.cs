using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class PointOfInterest
  {
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Timestamp in serialized file.
    /// </summary>
    [ProtoMember( 1 )]
    public TimeSpan? StorageTimestamp { get; set; }

    /// <summary>
    /// Timestamp shown in GUI.
    /// StorageTimestamp plus the time displacement of any camera pictures.
    /// </summary>
    public TimeSpan? Timestamp { get; set; }

    [ProtoMember( 2 )]
    public string Name { get; set; }

    [ProtoMember( 3 )]
    public PointOfInterestSource? Source { get; set; }

    [ProtoMember( 4 )]
    public string Description { get; set; }

    [ProtoMember( 5 )]
    public Guid? TypeId { get; set; }

    [ProtoMember( 6 )]
    public Guid? DataSeriesId { get; set; }

    /// <summary>
    /// FlatXml is a formatted XML. The reason for formatted XMLs is to simplify adding new information without changing the data model serialization. It also allows us to
    /// support more customer information than exposed in POI properties without changing those POIs.
    /// <para>
    /// ProcessStatus:
    /// </para>
    /// <para>
    /// <ProcessStep Id=\"{08C13B7F-7A2F-4EC3-8FEA-2759D16A0E9F}\"/>
    /// </para>
    /// <para>
    /// ProcessState:
    /// </para>
    /// <para>
    /// <ProcessState Id=\"{F28A6DF3-38FA-43AB-87AB-EAA69D473D4E}\" Progress=\"0.5\"/>
    /// </para>
    /// </summary>
    [ProtoMember( 7 )]
    public IList<Comment> Comments { get; set; } = new List<Comment>();

    [ProtoMember( 8 )]
    public double? ValueNumber { get; set; }

    [ProtoMember( 9 )]
    public string ValueString { get; set; }

    [ProtoMember( 10 )]
    public Guid? ExternalServiceInstanceId { get; set; }

    [ProtoMember( 11 )]
    public string ExternalServiceInstanceName { get; set; }

    [ProtoMember( 12 )]
    public Guid? ExternalServiceTypeId { get; set; }
  }
}

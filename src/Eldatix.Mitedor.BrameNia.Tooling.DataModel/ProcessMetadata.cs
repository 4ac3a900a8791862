/*
 * Protobuf contract with descriptive data about one cutting process: start and end times, part,
 * batch and operation identifiers, machine and location, cutting parameters kept as text, tool
 * dimensions, free custom fields and raw specific bytes. Each property has a fixed member number
 * from 1 to 30 that defines its wire field, so those numbers must stay unchanged for data written
 * earlier to read back correctly.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class ProcessMetadata
  {
    /// <summary>
    /// Nullable so an unset start time is told apart from a default DateTime value.
    /// </summary>
    [ProtoMember( 1 )]
    public DateTime? StartTime { get; set; }

    [ProtoMember( 2 )]
    public DateTime? EndTime { get; set; }

    [ProtoMember( 3 )]
    public string PartNumber { get; set; }

    [ProtoMember( 4 )]
    public string OperationId { get; set; }

    [ProtoMember( 5 )]
    public string BatchNumber { get; set; }

    [ProtoMember( 6 )]
    public int? SubOperationNumber { get; set; }

    [ProtoMember( 7 )]
    public string InsertCode { get; set; }

    [ProtoMember( 8 )]
    public string ProgramName { get; set; }

    [ProtoMember( 9 )]
    public string Company { get; set; }

    [ProtoMember( 10 )]
    public string Location { get; set; }

    [ProtoMember( 11 )]
    public string MachineNumber { get; set; }

    [ProtoMember( 12 )]
    public string MachineName { get; set; }

    [ProtoMember( 13 )]
    public string Material { get; set; }

    /// <summary>
    /// Cutting speed, feed, depth and length are free text, so no units or numeric format are
    /// enforced.
    /// </summary>
    [ProtoMember( 14 )]
    public string CuttingSpeed { get; set; }

    [ProtoMember( 15 )]
    public string Feed { get; set; }

    [ProtoMember( 16 )]
    public string CuttingDepth { get; set; }

    [ProtoMember( 17 )]
    public string CutLength { get; set; }

    [ProtoMember( 18 )]
    public string Comment { get; set; }

    /// <summary>
    /// Starts empty; entries are serialized as key/value pairs.
    /// </summary>
    [ProtoMember( 19 )]
    public IDictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();

    [ProtoMember( 20, IsPacked = true )]
    public byte[] SpecificBytes { get; set; }

    [ProtoMember( 21 )]
    public string ComponentName { get; set; }

    [ProtoMember( 22 )]
    public string CuttingHead { get; set; }

    [ProtoMember( 23 )]
    public string CustomerToolName { get; set; }

    [ProtoMember( 24 )]
    public string CustomerHolderName { get; set; }

    [ProtoMember( 25 )]
    public float? ToolOverhangMm { get; set; }

    [ProtoMember( 26 )]
    public float? ToolDiameterMm { get; set; }

    [ProtoMember( 27 )]
    public int? Counter { get; set; }

    [ProtoMember( 28 )]
    public int? CustomerToolId { get; set; }

    [ProtoMember( 29 )]
    public string PartSerialNumber { get; set; }

    [ProtoMember( 30 )]
    public string ProcessId { get; set; }
  }
}

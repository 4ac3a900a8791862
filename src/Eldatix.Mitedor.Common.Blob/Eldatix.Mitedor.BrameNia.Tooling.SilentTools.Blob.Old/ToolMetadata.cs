/*
 * Protobuf contract for a tool's limits, names and a list of certification numbers. Every member
 * is optional and stays null when absent.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

[ProtoContract]
public class ToolMetadata
{
    [ProtoMember(1)] public float? MaxLoad { get; set; }
    [ProtoMember(2)] public float? MaxTemperature { get; set; }
    [ProtoMember(3)] public float? MaxCoolantPressure { get; set; }
    [ProtoMember(4)] public string? CommonName { get; set; }
    [ProtoMember(5)] public string? AdapterName { get; set; }
    [ProtoMember(6)] public List<uint>? Certifications { get; set; }
}

/*
 * Protobuf contract for one sensor channel: whether it is enabled, and its offset.
 */
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

[ProtoContract]
public class SensorChannelSpecification
{
    [ProtoMember(1)]
    public bool? IsEnabled { get; set; }
    
    [ProtoMember(2)]
    public double? Offset { get; set; }
}

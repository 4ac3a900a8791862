/*
 * Protobuf-net message describing one axis: its name, kind and id travel under tags 1 to 3, and a
 * null property is not written.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakAxisInfo
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public string? AxisName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public MazakAxisType? AxisType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public int? AxisId { get; set; }
    }
}

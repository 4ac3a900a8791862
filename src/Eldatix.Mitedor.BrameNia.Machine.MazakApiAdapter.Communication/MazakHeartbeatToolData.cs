/*
 * Protobuf-net message holding only a tool number, carried in MazakPacket's HeartbeatToolData
 * member.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakHeartbeatToolData
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public ushort? ToolNumber { get; set; }
    }
}

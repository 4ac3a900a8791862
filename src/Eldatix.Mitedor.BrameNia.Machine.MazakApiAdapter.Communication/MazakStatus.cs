/*
 * Protobuf-net message reporting connection state and whether the heartbeat is on; both are
 * nullable, so either can be absent from a packet.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakStatus
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public MazakConnectionStatus? ConnectionStatus { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public bool? IsHeartbeatEnabled { get; set; }
    }
}

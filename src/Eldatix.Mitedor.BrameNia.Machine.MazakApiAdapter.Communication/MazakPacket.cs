/*
 * Single protobuf-net envelope for the adapter's traffic: Type says what the packet is, RequestId
 * is a number carried along with it, and tags 3 to 12 each hold one kind of payload. Members left
 * null are not written, so a packet costs only the fields set on it.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakPacket
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public MazakPacketType? Type { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public int? RequestId { get; set; }

        /// <summary>
        /// The missing question mark on some payloads only changes compiler nullability warnings;
        /// on the wire they behave like the nullable ones.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(3)]
        public MazakRRegister RRegister { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public MazakRRegisterRequest RRegisterRequest { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public MazakMacroVariable MacroVariable { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public MazakMacroVariableRequest MacroVariableRequest { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7)]
        public MazakSetupInfo SetupInfo { get; set; }

        [ProtoBuf.ProtoMemberAttribute(8)]
        public MazakStatus Status { get; set; }

        [ProtoBuf.ProtoMemberAttribute(9)]
        public MazakResult? Result { get; set; }

        [ProtoBuf.ProtoMemberAttribute(10)]
        public MazakMachineInformation? MachineInformation { get; set; }

        [ProtoBuf.ProtoMemberAttribute(11)]
        public MazakHeartbeatSetup? HeartbeatSetup { get; set; }

        [ProtoBuf.ProtoMemberAttribute(12)]
        public MazakHeartbeatToolData HeartbeatToolData { get; set; }
    }
}

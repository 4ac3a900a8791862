/*
 * Protobuf-net message naming an R-register address range as shorts, while MazakRRegister carries
 * its start address as an int.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakRRegisterRequest
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public short? StartAddress { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public short? EndAddress { get; set; }
    }
}

/*
 * Protobuf-net message with a macro-variable block range, machine head and values, sharing its
 * first three tags with MazakMacroVariableRequest.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakMacroVariable
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public short? BlockStart { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public short? BlockEnd { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public ushort? MachineHead { get; set; }

        /// <summary>
        /// Packed: the doubles go out as one length-prefixed block.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(4, IsPacked = true)]
        public double[]? Variables { get; set; }
    }
}

/*
 * Protobuf-net message holding consecutive R-register values starting at StartAddress.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakRRegister
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public int? StartAddress { get; set; }

        /// <summary>
        /// Not serialized: start 100 with five values gives 104; a null start gives null.
        /// </summary>
        public int? EndAddress => this.StartAddress + this.RRegisters.Length - 1;

        [ProtoBuf.ProtoMemberAttribute(2, IsPacked = true)]
        public short[] RRegisters { get; set; }

        /// <summary>
        /// Absolute address: with start 100, index 102 is element 2.
        /// </summary>
        public short this[int index]
        {
            get => this.RRegisters[index - (this.StartAddress ?? 0)];
            set => this.RRegisters[index - (this.StartAddress ?? 0)] = value;
        }
    }
}

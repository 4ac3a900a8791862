/*
 * Protobuf-net message describing the machine: serial number, controller family, measurement units
 * and per-axis details.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakMachineInformation
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public string? SerialNumber { get; set; }

        /// <summary>
        /// Not nullable, so an unset controller or unit reads as the zero member, Smooth or Mm.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(2)]
        public MazakControllerType ControllerType { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public MazakSystemUnits SystemUnits { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public MazakAxisInfo[]? AxesInformation { get; set; }
    }
}

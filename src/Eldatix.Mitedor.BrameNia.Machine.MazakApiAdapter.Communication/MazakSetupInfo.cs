/*
 * Protobuf-net message with connection settings: host, port, vendor and app credentials, retry
 * limit, timeout and controller family; every property is nullable, so any can be left unsent.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakSetupInfo
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public string? HostName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public int? Port { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public string? VendorCode { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public string? AppName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(5)]
        public string? AppPassword { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public int? MaxRetries { get; set; }

        [ProtoBuf.ProtoMemberAttribute(7)]
        public int? Timeout { get; set; }

        /// <summary>
        /// Nullable here, unlike MazakMachineInformation.ControllerType, so an omitted value stays
        /// null instead of reading as Smooth.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(8)]
        public MazakControllerType? Controller { get; set; }
    }
}

/*
 * Protobuf-net message that configures a heartbeat: app credentials, interval, event selection,
 * and the macro-variable and R-register ranges to monitor.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakHeartbeatSetup
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public string? HeartbeatAppName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public string? HeartbeatAppPassword { get; set; }

        [ProtoBuf.ProtoMemberAttribute(3)]
        public int? HeartbeatInterval { get; set; }

        [ProtoBuf.ProtoMemberAttribute(4)]
        public MazakHeartbeatEvents? HeartbeatEvents { get; set; }

        /// <summary>
        /// Monitored ranges reuse the one-off request types, so each entry has the same block, head
        /// or address fields as a single read.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(5)]
        public MazakMacroVariableRequest[]? MonitoredMacroVariables { get; set; }

        [ProtoBuf.ProtoMemberAttribute(6)]
        public MazakRRegisterRequest[]? MonitoredRRegisters { get; set; }
    }
}

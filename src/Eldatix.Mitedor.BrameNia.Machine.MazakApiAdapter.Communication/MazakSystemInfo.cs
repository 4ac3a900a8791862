/*
 * Protobuf-net message carrying the adapter application's name and version string, both optional
 * and sent under tags 1 and 2.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication
{
    [ProtoBuf.ProtoContractAttribute()]
    [ProtoBuf.CompatibilityLevelAttribute(ProtoBuf.CompatibilityLevel.Level300)]
    public class MazakSystemInfo
    {
        [ProtoBuf.ProtoMemberAttribute(1)]
        public string? ApiAdapterAppName { get; set; }

        [ProtoBuf.ProtoMemberAttribute(2)]
        public string? ApiAdapterVersion { get; set; }
    }
}

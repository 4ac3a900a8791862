/*
 * Protobuf-serialized message passed between processes, carrying a single data model file path.
 */
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    [ProtoContract]
    [CompatibilityLevel(ProtoBuf.CompatibilityLevel.Level300)]
    public class InterProcessMessage
    {
        /// <summary>
        /// Field number 1 is its wire identity.
        /// </summary>
        [ProtoMember(1)]
        public string OpenDataModelFilePath { get; set; }
    }
}

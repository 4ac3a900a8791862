/*
 * Describes a comment that protobuf-net can serialize, with optional created and modified times
 * and text, each stored under a fixed field number.
 */
using System;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    [ProtoContract, CompatibilityLevel(CompatibilityLevel.Level300)]
    public class Comment
    {
        [ProtoMember(1)]
        public DateTime? CreatedTime { get; set; }

        [ProtoMember(2)]
        public DateTime? ModifiedTime { get; set; }

        [ProtoMember(3)]
        public string? Text { get; set; }
    }
}

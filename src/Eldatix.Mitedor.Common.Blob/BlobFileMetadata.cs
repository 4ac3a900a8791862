/*
 * Describes a stored blob for protobuf serialization: when it was stored, which device and tool it
 * came from, the microcontroller identifier, and the blob specification class name.
 */
using System;

namespace Eldatix.Mitedor.Common.Blob;

/// <summary>
/// Metadata describing a blob stored in a file.
/// </summary>
[ProtoBuf.ProtoContract]
public class BlobFileMetadata
{
    /// <summary>
    /// Each ProtoMember number is the field's wire tag, so renumbering one stops previously
    /// serialized metadata from reading back into the same property.
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public DateTime? StoredDateTime { get; set; }

    [ProtoBuf.ProtoMember(2)]
    public uint? DeviceType { get; set; }

    [ProtoBuf.ProtoMember(3)]
    public ushort? DeviceAddress { get; set; }

    [ProtoBuf.ProtoMember(4)]
    public string ToolId { get; set; }

    [ProtoBuf.ProtoMember(5)]
    public byte[] MicrocontrollerId { get; set; }

    [ProtoBuf.ProtoMember(6)]
    public string BlobSpecificationClassName { get; set; }
}

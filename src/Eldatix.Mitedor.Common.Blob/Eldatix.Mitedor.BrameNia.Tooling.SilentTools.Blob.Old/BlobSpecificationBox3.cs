/*
 * Protobuf contract for the box 3 variant, which adds no fields.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old
{
	using ProtoBuf;

	[ProtoContract]
	public class BlobSpecificationBox3 : BlobSpecificationCommon
	{
	}
}

/*
 * Protobuf contract holding two optional integers, BitDepth and GRange, each with its own fixed
 * tag number.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob
{
	using CuttingHeadType = Old.CuttingHeadType;
	using ProtoBuf;

	[ProtoContract]
	[CompatibilityLevel(CompatibilityLevel.Level300)]
	public class PacmanSettings
	{
		[ProtoMember(1)] public int? BitDepth { get; set; }

		[ProtoMember(2)] public int? GRange { get; set; }
	}
}

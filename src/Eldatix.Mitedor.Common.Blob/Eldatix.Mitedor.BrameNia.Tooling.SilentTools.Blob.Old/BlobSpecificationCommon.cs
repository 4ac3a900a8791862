/*
 * Abstract protobuf base shared by the three box variants. ProtoInclude tags 1 to 3 pick the
 * concrete subtype. They share a numbering space with this class's own members, which is why the
 * members start at tag 4. The class holds tool metadata, in-cut thresholds and safe times, process
 * presets with the active index, and cutting head settings.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old
{
	using System.Collections.Generic;
	using ProtoBuf;

	[ProtoContract]
	[ProtoInclude(1, typeof(BlobSpecificationBox1))]
	[ProtoInclude(2, typeof(BlobSpecificationBox2))]
	[ProtoInclude(3, typeof(BlobSpecificationBox3))]
	public abstract class BlobSpecificationCommon : IBlobSpecification
	{
		[ProtoMember(4)] public ToolMetadata ToolInformation { get; set; }
		[ProtoMember(5)] public double? InCutThreshold { get; set; }
		[ProtoMember(6)] public uint? InCutSafeTimeMillisecondsIn { get; set; }
		[ProtoMember(7)] public uint? InCutSafeTimeMillisecondsOut { get; set; }
		[ProtoMember(8)] public List<ProcessPreset> ProcessPresets { get; set; }
		/// <summary>
		/// BlobExtensions.TryGetCurrentProcessPreset reads this index. A null or out-of-range value
		/// falls back to preset 0.
		/// </summary>
		[ProtoMember(9)] public int? ProcessPresetIndex { get; set; }
		[ProtoMember(10)] public CuttingHeadType? CuttingHeadType { get; set; }
		[ProtoMember(11)] public bool? IsCuttingHeadTypeModifiable { get; set; }
	}
}

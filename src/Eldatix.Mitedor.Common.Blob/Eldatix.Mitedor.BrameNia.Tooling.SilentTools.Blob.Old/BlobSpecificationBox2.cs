/*
 * Protobuf contract for the box 2 variant. It adds a single strain gauge, load force limits and
 * warning levels, and an in-cut threshold, all nested under include tag 2 of the base class.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old
{
	using Mitedor.Common.Blob;
	using ProtoBuf;

	[ProtoContract]
	public class BlobSpecificationBox2 : BlobSpecificationCommon
	{
		[ProtoMember(1)] public StrainGaugeSpecification StrainGauge { get; set; }
		[ProtoMember(2)] public float? LoadForceMaximum { get; set; }
		[ProtoMember(3)] public float? LoadForceMaximumX { get; set; }
		[ProtoMember(4)] public float? LoadForceMaximumY { get; set; }
		[ProtoMember(5)] public float? LoadWarningHigh { get; set; }
		[ProtoMember(6)] public float? LoadWarningCritical { get; set; }
		[ProtoMember(7)] public double? InCutRawValueThreshold { get; set; }
	}
}

/*
 * Protobuf contract for box 1 settings, which holds an optional low-pass filter cutoff frequency.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob
{
	using CuttingHeadType = Old.CuttingHeadType;
	using ProtoBuf;

	[ProtoContract]
	[CompatibilityLevel(CompatibilityLevel.Level300)]
	public class Box1Settings
	{
		[ProtoMember(1)] public int? LowPassFilterCutoffFrequency { get; set; }
	}
}

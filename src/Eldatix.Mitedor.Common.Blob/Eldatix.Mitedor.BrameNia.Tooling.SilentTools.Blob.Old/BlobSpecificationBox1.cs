/*
 * Protobuf contract for the box 1 variant of the blob specification. It adds a list of
 * accelerometers to the common settings, along with display and warning limits for temperature,
 * surface roughness, displacement, vibration and in-cut detection, and an FFT window size.
 * protobuf-net nests this subtype's fields under include tag 1 of BlobSpecificationCommon, so tags
 * 1 to 21 here do not clash with the base class's tags. Existing tag numbers must stay unchanged
 * so that stored data can still be read.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old
{
	using System.Collections.Generic;
	using Mitedor.Common.Blob;
	using ProtoBuf;

	[ProtoContract]
	public class BlobSpecificationBox1 : BlobSpecificationCommon
	{
		/// <summary>
		/// Each accelerometer holds its own channels and calibration matrices, in the same shape
		/// that the accelerometer blob entry reads and writes.
		/// </summary>
		[ProtoMember(1)] public List<AccelerometerSpecification> Accelerometers { get; set; }
		[ProtoMember(2)] public float? TemperatureDisplayMinimum { get; set; }
		[ProtoMember(3)] public float? TemperatureDisplayMaximum { get; set; }
		[ProtoMember(4)] public float? TemperatureWarningLow { get; set; }
		[ProtoMember(5)] public float? TemperatureWarningHigh { get; set; }
		[ProtoMember(6)] public float? TemperatureWarningCritical { get; set; }
		[ProtoMember(7)] public float? TemperatureCalibrationFactor { get; set; }
		[ProtoMember(8)] public float? ToolSetupOffsetAngle { get; set; }

		/// <summary>
		/// Every field is nullable, so a field missing from the message stays null and is not read
		/// as zero.
		/// </summary>
		[ProtoMember(9)] public double? SurfaceRoughnessMinimum { get; set; }
		[ProtoMember(10)] public double? SurfaceRoughnessMaximum { get; set; }

		[ProtoMember(11)] public float? DisplacementSearchFrequencyMinimum { get; set; }
		[ProtoMember(12)] public float? DisplacementSearchFrequencyMaximum { get; set; }

		[ProtoMember(13)] public double? VibrationLevelMinimum { get; set; }
		[ProtoMember(14)] public double? VibrationLevelMaximum { get; set; }
		[ProtoMember(15)] public float? VibrationLevelWarningSlight { get; set; }
		[ProtoMember(16)] public float? VibrationLevelWarning { get; set; }
		[ProtoMember(17)] public float? VibrationLevelWarningIntense { get; set; }
		[ProtoMember(18)] public float? VibrationSearchFrequencyMinimum { get; set; }
		[ProtoMember(19)] public float? VibrationSearchFrequencyMaximum { get; set; }
		[ProtoMember(20)] public double? InCutRawValueThreshold { get; set; }
		[ProtoMember(21)] public uint? FftWindowSize { get; set; }
	}
}

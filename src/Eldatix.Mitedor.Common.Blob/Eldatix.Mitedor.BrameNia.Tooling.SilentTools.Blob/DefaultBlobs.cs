/*
 * Factory methods that build default settings objects. Each call returns a new instance, so
 * callers can change the result without affecting later defaults.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob
{
	using System.Collections.Generic;
	using Mitedor.Common.Blob;

	public static class DefaultBlobs
	{
		/// <summary>
		/// Fills in the shared defaults. The adapter name is set to the marker text NOT_SET.
		/// </summary>
		public static CommonAppSettings CreateCommonAppSettings()
		{
			return new CommonAppSettings
			{
				InCutSensitivity = 1.0,
				CoolantPressureMaximum = 70.0f,
				LoadMaximum = 7000.0f,
				TemperatureMaximum = 70.0f,
				AdapterName = "NOT_SET"
			};
		}

		/// <summary>
		/// Builds a single process preset, with index 0 pointing at it, plus search frequency bands
		/// and a target angle of 0.
		/// </summary>
		public static AccelerometerAppSettings CreateDefaultAccelerometerAppSettings()
		{
			return new AccelerometerAppSettings
			{
				ProcessPresetIndex = 0,
				ProcessPresets = new List<AccelerometerProcessPreset>
				{
					new AccelerometerProcessPreset
					{
						// By their names, the first two values are in seconds: a warning after 900
						// and a further warning after 1800.
						InsertDurationSecondsWarning = 900,
						InsertDurationSecondsWarningOver = 1800,
						SurfaceRoughnessDisplayMaximum = 0.6,
						SurfaceRoughnessDisplayMinimum = 0.0,
						SurfaceRoughnessFinishing = 0.1,
						SurfaceRoughnessMedium = 0.25,
						SurfaceRoughnessRoughing = 0.6,
						VibrationLevelAcceptable = 0.2,
						VibrationLevelDisplayMaximum = 0.6,
						VibrationLevelDisplayMinimum = 0.05,
						VibrationLevelNotAcceptable = 0.6
					}
				},
				TargetAngle = 0.0f,
				VibrationSearchFrequencyHigh = 800.0f,
				VibrationSearchFrequencyLow = 5.0f,
				DisplacementSearchFrequencyHigh = 500.0f,
				DisplacementSearchFrequencyLow = 55.0f,
			};
		}

		/// <summary>
		/// Builds a single preset with only LoadDisplayMaximum set. ProcessPresetIndex is left
		/// unset.
		/// </summary>
		public static StrainSourceAppSettings CreateDefaultStrainSourceAppSettings()
		{
			return new StrainSourceAppSettings
			{
				ProcessPresets = new List<StrainProcessPreset>
				{
					new StrainProcessPreset() { LoadDisplayMaximum = 1.0 }
				}
			};
		}

		/// <summary>
		/// Sets the low-pass cutoff to 400.
		/// </summary>
		public static Box1Settings CreateDefaultBox1Settings()
		{
			return new Box1Settings
			{
				LowPassFilterCutoffFrequency = 400
			};
		}

		/// <summary>
		/// Sets a bit depth of 16 and a GRange of 40.
		/// </summary>
		public static PacmanSettings CreateDefaultPacmanSettings()
		{
			return new PacmanSettings
			{
				BitDepth = 16,
				GRange = 40
			};
		}
	}
}

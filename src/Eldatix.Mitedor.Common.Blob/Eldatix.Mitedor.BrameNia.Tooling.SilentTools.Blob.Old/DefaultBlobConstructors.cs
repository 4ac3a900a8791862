/*
 * Builds default specification objects for two box variants and fills every threshold, display
 * range and preset with fixed literal values. Each factory takes a flag that decides whether
 * sensor hardware settings are attached. When the flag is false, the accelerometer list or strain
 * gauge keeps whatever value the specification type gives it. The two methods share no state and
 * can be called in any order, and each call returns a newly built object graph.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

public static class DefaultBlobConstructors
{
    /// <summary>
    /// Returns a Box1 specification covering displacement and vibration search bands, an FFT window
    /// of 1024, temperature limits and one process preset. Temperature warnings rise from low 10 to
    /// high 65 to critical 75, and critical equals the display maximum of 75.
    /// </summary>
    public static BlobSpecificationBox1 CreateDefaultBlobBox1(bool isCalibrationValuesIncluded)
    {
        BlobSpecificationBox1 blobSpecification = new BlobSpecificationBox1
        {
            CuttingHeadType = CuttingHeadType.RIGHT_HEAD,
            DisplacementSearchFrequencyMaximum = 500f,
            DisplacementSearchFrequencyMinimum = 55f,
            FftWindowSize = 1024,
            InCutRawValueThreshold = 0.0195,
            InCutSafeTimeMillisecondsIn = 1000,
            InCutSafeTimeMillisecondsOut = 1000,
            InCutThreshold = 2.0,
            IsCuttingHeadTypeModifiable = false,
            ProcessPresetIndex = 0,
            ProcessPresets = new List<ProcessPreset>
            {
                new ProcessPreset
                {
                    // This is the only preset, and ProcessPresetIndex 0 points at it. The insert
                    // warnings are 900 s (15 min) and 1800 s (30 min). Roughness levels rise from
                    // finishing 0.1 to medium 0.25 to roughing 0.6, and roughing equals the
                    // display maximum. Vibration acceptable 0.2 and not acceptable 0.6 sit inside
                    // the display range of 0.05 to 0.6.
                    InsertDurationSecondsWarning = 900,
                    InsertDurationSecondsWarningOver = 1800,
                    SurfaceRoughnessDisplayMaximum = 0.6,
                    SurfaceRoughnessDisplayMinimum = 0,
                    SurfaceRoughnessFinishing = 0.1,
                    SurfaceRoughnessMedium = 0.25,
                    SurfaceRoughnessRoughing = 0.6,
                    VibrationLevelAcceptable = 0.2,
                    VibrationLevelDisplayMaximum = 0.6,
                    VibrationLevelDisplayMinimum = 0.05,
                    VibrationLevelNotAcceptable = 0.6
                }
            },
            SurfaceRoughnessMaximum = 0.00003,
            SurfaceRoughnessMinimum = 0.00000012,
            TemperatureCalibrationFactor = 1f,
            TemperatureDisplayMaximum = 75f,
            TemperatureDisplayMinimum = 0f,
            TemperatureWarningCritical = 75f,
            TemperatureWarningHigh = 65f,
            TemperatureWarningLow = 10f,
            ToolSetupOffsetAngle = 0,
            VibrationLevelMaximum = 30,
            VibrationLevelMinimum = 3.5,
            VibrationLevelWarningSlight = 0.8f,
            VibrationLevelWarning = 1,
            VibrationLevelWarningIntense = 0.2f,
            VibrationSearchFrequencyMaximum = 800,
            VibrationSearchFrequencyMinimum = 5
        };

        // Sensor settings are attached only on request, so callers that pass false get a
        // specification without the accelerometer list assigned here.
        if (isCalibrationValuesIncluded)
        {
            // Two accelerometers are defined. The first has three channels and a MaxG of 2, and
            // the second has two channels and a MaxG of 50. Both sample at 1600 with 128 samples
            // per packet, so one packet spans 128 / 1600 = 0.08 s.
            blobSpecification.Accelerometers = new List<AccelerometerSpecification>
            {
                new AccelerometerSpecification
                {
                    Channels = new List<SensorChannelSpecification>()
                    {
                       new SensorChannelSpecification
                       {
                           // Every accelerometer channel here is enabled with the same offset of
                           // 2048.
                           IsEnabled = true,
                           Offset = 2048
                       },
                        new SensorChannelSpecification
                        {
                            IsEnabled = true,
                            Offset = 2048
                        },
                        new SensorChannelSpecification
                        {
                            IsEnabled = true,
                            Offset = 2048
                        }
                    },
                    CalibrationFactors = new List<CalibrationSetting>()
                    {
                        new CalibrationSetting
                        {
                            // A new double array is zero-filled, so the single calibration setting
                            // starts with twelve zeros. CurrentCalibrationFactorsIndex 0 selects
                            // this setting.
                            CalibrationValues = new double[12]
                        }
                    },
                    SampleRate = 1600,
                    NumberOfSamplesPerPacket = 128,
                    CurrentCalibrationFactorsIndex = 0,
                    IsEnabled = true,
                    LowPassFilterCutoffFrequency = 400,
                    MaxG = 2,
                    RotationAngles = new double[3]
                },
                new AccelerometerSpecification
                {
                    Channels = new List<SensorChannelSpecification>()
                    {
                        new SensorChannelSpecification
                        {
                            // This second accelerometer sets no LowPassFilterCutoffFrequency, so
                            // it keeps the type's own default, unlike the first one's 400.
                            IsEnabled = true,
                            Offset = 2048
                        },
                        new SensorChannelSpecification
                        {
                            IsEnabled = true,
                            Offset = 2048
                        },
                    },
                    CalibrationFactors = new List<CalibrationSetting>()
                    {
                        new CalibrationSetting
                        {
                            // This accelerometer has six zero-filled calibration values to go with
                            // its two channels, against twelve for the three-channel one.
                            CalibrationValues = new double[6]
                        }
                    },
                    SampleRate = 1600,
                    NumberOfSamplesPerPacket = 128,
                    CurrentCalibrationFactorsIndex = 0,
                    IsEnabled = true,
                    MaxG = 50,
                    RotationAngles = new double[3]
                }
            };
        }

        // The same instance is returned whether or not sensor settings were added.
        return blobSpecification;
    }

    /// <summary>
    /// Returns a Box2 specification built around load force limits instead of vibration and
    /// temperature. The maximum is 7000 overall and 7000 on each of X and Y, with the high warning
    /// of 0.8 set below the critical warning of 1.
    /// </summary>
    public static BlobSpecificationBox2 CreateDefaultBlobBox2(bool isCalibrationValuesIncluded)
    {
        // InCutRawValueThreshold is 800 here against 0.0195 for Box1, so the two boxes use
        // different raw scales for this value.
        BlobSpecificationBox2 blobSpecification = new BlobSpecificationBox2
        {
            CuttingHeadType = CuttingHeadType.RIGHT_HEAD,
            InCutRawValueThreshold = 800,
            InCutSafeTimeMillisecondsIn = 1000,
            InCutSafeTimeMillisecondsOut = 1000,
            InCutThreshold = 2.0,
            IsCuttingHeadTypeModifiable = false,
            LoadForceMaximum = 7000,
            LoadForceMaximumX = 7000,
            LoadForceMaximumY = 7000,
            LoadWarningCritical = 1f,
            LoadWarningHigh = 0.8f,
        };

        if (isCalibrationValuesIncluded)
        {
            // The strain gauge register bytes are fixed literals and are passed along unchanged.
            blobSpecification.StrainGauge = new StrainGaugeSpecification
            {
                BufferSize = 32,
                IsEnabled = true,
                DacRegisterByte = 0x00,
                FilterRegisterBytes = new byte[3] { 0x00, 0x02, 0x1E },
                ModeRegisterBytes = new byte[2] { 0x80, 0x21 },
                Channels = new List<SensorChannelSpecification>()
                {
                    new SensorChannelSpecification
                    {
                        // Both strain gauge channels are enabled and share an offset of 4096,
                        // double the accelerometer offset.
                        IsEnabled = true,
                        Offset = 4096
                    },
                    new SensorChannelSpecification
                    {
                        IsEnabled = true,
                        Offset = 4096
                    }
                },

                CalibrationFactorsDeflection = new List<CalibrationSetting>
                {
                    new CalibrationSetting
                    {
                        // The deflection and force calibration lists each hold one setting of six
                        // zero-filled values.
                        CalibrationValues = new double[6]
                    }
                },
                CalibrationFactorsForce = new List<CalibrationSetting>
                {
                    new CalibrationSetting
                    {
                        CalibrationValues = new double[6]
                    }
                }
            };
        }

        // The caller receives the Box2 specification, with a strain gauge attached only when the
        // flag was true.
        return blobSpecification;
    }
}

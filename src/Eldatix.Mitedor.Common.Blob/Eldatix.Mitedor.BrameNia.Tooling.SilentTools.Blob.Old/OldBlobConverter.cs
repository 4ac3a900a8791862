/*
 * Converts legacy blob bytes into a BlobContainer whose settings sections are protobuf-serialized
 * byte arrays. Each public entry point first decodes the raw bytes into a Box1 or Box2
 * specification through GetBlobFromBytes, which handles both the older TryConvert path and a
 * length-prefixed protobuf payload. The private extension methods then map that specification onto
 * the newer settings and calibration types. Box1 fills the Sensor, Application and
 * ApplicationCommon sections, while Box2 fills only ApplicationCommon.
 */
using ProtoBuf;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

using Eldatix.Mitedor.Common.Blob;
using System.IO;

public static class OldBlobConverter
{
    /// <summary>
    /// Copies the frequency limits, preset index and target angle, then maps every legacy process
    /// preset one-to-one, keeping their order.
    /// </summary>
    private static Eldatix.Mitedor.Common.Blob.AccelerometerAppSettings ConvertToAccelerometerAppSettings(this
        BlobSpecificationBox1 blobBox1)
    {
        Eldatix.Mitedor.Common.Blob.AccelerometerAppSettings accelerometerAppSettings =
            new Eldatix.Mitedor.Common.Blob.AccelerometerAppSettings
            {
                DisplacementSearchFrequencyHigh = blobBox1.DisplacementSearchFrequencyMaximum,
                DisplacementSearchFrequencyLow = blobBox1.DisplacementSearchFrequencyMinimum,
                ProcessPresetIndex = blobBox1.ProcessPresetIndex,
                TargetAngle = blobBox1.ToolSetupOffsetAngle,
                VibrationSearchFrequencyHigh = blobBox1.VibrationSearchFrequencyMaximum,
                VibrationSearchFrequencyLow = blobBox1.VibrationSearchFrequencyMinimum,
                ProcessPresets = new List<AccelerometerProcessPreset>(),
            };
        foreach (ProcessPreset processPreset in blobBox1.ProcessPresets)
        {
            accelerometerAppSettings.ProcessPresets.Add(new AccelerometerProcessPreset()
            {
                SurfaceRoughnessDisplayMaximum = processPreset.SurfaceRoughnessDisplayMaximum,
                SurfaceRoughnessDisplayMinimum = processPreset.SurfaceRoughnessDisplayMinimum,
                SurfaceRoughnessFinishing = processPreset.SurfaceRoughnessFinishing,
                SurfaceRoughnessMedium = processPreset.SurfaceRoughnessMedium,
                SurfaceRoughnessRoughing = processPreset.SurfaceRoughnessRoughing,
                VibrationLevelAcceptable = processPreset.VibrationLevelAcceptable,
                VibrationLevelNotAcceptable = processPreset.VibrationLevelNotAcceptable,
                VibrationLevelDisplayMaximum = processPreset.VibrationLevelDisplayMaximum,
                VibrationLevelDisplayMinimum = processPreset.VibrationLevelDisplayMinimum,
                InsertDurationSecondsWarning = processPreset.InsertDurationSecondsWarning,
                InsertDurationSecondsWarningOver = processPreset.InsertDurationSecondsWarningOver,
                Name = processPreset.Name,
            });
        }

        return accelerometerAppSettings;
    }

    /// <summary>
    /// Reads the cutoff from the first accelerometer only, so at least one accelerometer with a
    /// cutoff value must be present. The cast to int truncates, so 1000.7 becomes 1000.
    /// </summary>
    private static Box1Settings ConvertToBox1Settings(this BlobSpecificationBox1 blobBox1)
    {
        return new Box1Settings
        {
            LowPassFilterCutoffFrequency =
                (int)blobBox1.Accelerometers[0].LowPassFilterCutoffFrequency.Value,
        };
    }

    private static Eldatix.Mitedor.Common.Blob.CommonAppSettings ConvertToCommonAppSettings(
        this BlobSpecificationCommon blobCommon)
    {
        // A missing threshold is treated as 0. That gives a sensitivity of 1, as does a threshold
        // of 1 or less: 4 gives 0.25, but 0.5 gives 2, which is capped to 1.
        double inCutThreshold = blobCommon.InCutThreshold ?? 0.0;
        double inCutSensitivity = inCutThreshold == 0.0 ? 1 : Math.Min(1 / inCutThreshold, 1);
        Eldatix.Mitedor.Common.Blob.CommonAppSettings commonAppSettings =
            new Eldatix.Mitedor.Common.Blob.CommonAppSettings
            {
                InCutSensitivity = inCutSensitivity,
                AdapterName = blobCommon.ToolInformation?.AdapterName,
                CoolantPressureMaximum = blobCommon.ToolInformation?.MaxCoolantPressure,
                LoadMaximum = blobCommon.ToolInformation?.MaxLoad,
                TemperatureMaximum = blobCommon.ToolInformation?.MaxTemperature
            };
        // Tool information takes precedence. A Box2 blob falls back to its own load force maximum
        // only when no load maximum came from there.
        if (commonAppSettings.LoadMaximum == null &&
            blobCommon is BlobSpecificationBox2 blobBox2)
        {
            commonAppSettings.LoadMaximum = blobBox2.LoadForceMaximum;
        }

        // Likewise, only a Box1 blob can supply a fallback temperature, taken from its display
        // maximum.
        if (commonAppSettings.TemperatureMaximum == null)
        {
            if (blobCommon is BlobSpecificationBox1 blobBox1)
            {
                commonAppSettings.TemperatureMaximum = blobBox1.TemperatureDisplayMaximum;
            }
        }

        return commonAppSettings;
    }

    /// <summary>
    /// Builds a positional list. For each accelerometer in turn it adds that accelerometer's first
    /// calibration set, scaled, then its channel offsets. The first accelerometer's rotation angles
    /// are appended once at the end.
    /// </summary>
    private static List<double> ConvertToCalibrationValues(this BlobSpecificationBox1 blobBox1)
    {
        List<double> calibrationValues = new();
        foreach (Sensors.AccelerometerSpecification accelerometerSpecification in blobBox1.Accelerometers)
        {
            foreach (double calibrationValue in accelerometerSpecification.CalibrationFactors[0].CalibrationValues)
            {
                // Every raw calibration value is multiplied by the fixed factor 9.82175.
                calibrationValues.Add(calibrationValue * 9.82175);
            }

            foreach (Sensors.SensorChannelSpecification sensorChannelSpecification in accelerometerSpecification
                         .Channels)
            {
                // A missing channel offset is stored as 0, so each channel keeps its slot in the
                // list.
                calibrationValues.Add(sensorChannelSpecification.Offset ?? 0);
            }
        }

        calibrationValues.AddRange(blobBox1.Accelerometers[0].RotationAngles);

        return calibrationValues;
    }

    private static List<double> ConvertToCalibrationValues(this BlobSpecificationBox2 blobBox2)
    {
        // Bits 4 and 5 of the first mode register byte select a power-of-two divisor. For example,
        // byte 0x20 gives (0x20 & 0x30) >> 4 = 2, so the divisor is 4.
        double calibrationValueDivisor = Math.Pow(2,
            (blobBox2.StrainGauge.ModeRegisterBytes[0] & (0x3 << 0x4)
            ) >> 0x4);
        List<double> calibrationValues = new();
        // Force values come first, then deflection values, both from their first calibration set
        // and both divided by the same divisor.
        calibrationValues.AddRange(blobBox2.StrainGauge.CalibrationFactorsForce[0].CalibrationValues.Select(v =>
            v / calibrationValueDivisor));
        calibrationValues.AddRange(blobBox2.StrainGauge.CalibrationFactorsDeflection[0].CalibrationValues.Select(v =>
            v / calibrationValueDivisor));
        return calibrationValues;
    }

    public static BlobContainer ConvertToBlobContainerBox1(this byte[] blobBytes)
    {
        BlobSpecificationBox1? blob = GetBlobFromBytes<BlobSpecificationBox1>(blobBytes);

        // Version is fixed at 1 for every converted container.
        BlobContainer blobContainer = new BlobContainer()
        {
            OldCalibrationValues = blob.ConvertToCalibrationValues(),
            Version = 1
        };
        Box1Settings? settingsSensor = blob.ConvertToBox1Settings();
        Eldatix.Mitedor.Common.Blob.AccelerometerAppSettings? settingsApp = blob.ConvertToAccelerometerAppSettings();
        Eldatix.Mitedor.Common.Blob.CommonAppSettings? settingsCommon = blob.ConvertToCommonAppSettings();
        // Each settings object goes into its own stream, so every section holds an independent
        // protobuf message.
        using (MemoryStream memoryStream = new MemoryStream())
        {
            Serializer.Serialize(memoryStream, settingsSensor);
            blobContainer.Sensor = memoryStream.ToArray();
        }

        using (MemoryStream memoryStream = new MemoryStream())
        {
            Serializer.Serialize(memoryStream, settingsApp);
            blobContainer.Application = memoryStream.ToArray();
        }

        using (MemoryStream memoryStream = new MemoryStream())
        {
            Serializer.Serialize(memoryStream, settingsCommon);
            blobContainer.ApplicationCommon = memoryStream.ToArray();
        }

        return blobContainer;
    }

    /// <summary>
    /// Only the common settings section is filled here. Sensor and Application keep whatever
    /// defaults BlobContainer gives them.
    /// </summary>
    public static BlobContainer ConvertToBlobContainerBox2(this byte[] blobBytes)
    {
        BlobSpecificationBox2? blob = GetBlobFromBytes<BlobSpecificationBox2>(blobBytes);
        BlobContainer blobContainer = new BlobContainer()
        {
            OldCalibrationValues = blob.ConvertToCalibrationValues(),
            Version = 1
        };
        Eldatix.Mitedor.Common.Blob.CommonAppSettings? settingsCommon = blob.ConvertToCommonAppSettings();
        using (MemoryStream memoryStream = new MemoryStream())
        {
            Serializer.Serialize(memoryStream, settingsCommon);
            blobContainer.ApplicationCommon = memoryStream.ToArray();
        }

        return blobContainer;
    }

    /// <summary>
    /// Returns default when the older conversion fails, when T is neither Box1 nor Box2 on that
    /// path, or when the length prefix is not positive.
    /// </summary>
    private static T GetBlobFromBytes<T>(byte[] blobBytes) where T : IBlobSpecification
    {
        if (blobBytes.CheckIfOldOldBlob())
        {
            if (typeof(T) == typeof(BlobSpecificationBox1))
            {
                if (blobBytes.TryConvertBlobBox1(out BlobSpecificationBox1? blobBox1))
                {
                    return (T)(object)blobBox1;
                }
            }
            else if (typeof(T) == typeof(BlobSpecificationBox2))
            {
                if (blobBytes.TryConvertBlobBox2(out BlobSpecificationBox2? blobBox2))
                {
                    return (T)(object)blobBox2;
                }
            }
        }
        else
        {
            // The first four bytes hold the payload length, read in machine byte order. The
            // protobuf message starts at offset 4 and spans exactly that many bytes.
            int length = BitConverter.ToInt32(blobBytes, 0);
            if (length > 0)
            {
                return Serializer.Deserialize<T>(new ReadOnlyMemory<byte>(blobBytes, 4, length));
            }
        }

        return default;
    }
}

/*
 * Recognises a blob byte array by its header and converts it into one of two settings objects:
 * BlobSpecificationBox1 (accelerometers plus temperature, surface-roughness and vibration
 * settings) or BlobSpecificationBox2 (one strain gauge plus load settings). Both converters follow
 * the same path: check the header, make sure the shared blob specification is initialized, and
 * read every entry with BlobReader. They then keep the sensor entries apart and put the rest into
 * a dictionary keyed by entry Id. Each output property is filled by looking up its Id in that
 * dictionary, so any setting absent from the blob stays null.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public static class OldOldBlobExtensions
    {

        /// <summary>
        /// The header needs at least 6 bytes: a ushort at offset 0 that must equal BLOB_ID_VERSION
        /// and an Int32 at offset 2 that must equal 1. BitConverter reads both in the machine's
        /// byte order. The two converters below repeat this same test inline.
        /// </summary>
        public static bool CheckIfOldOldBlob(this byte[] inputBytes)
        {
            return inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == BlobDataSpecification.BLOB_ID_VERSION && BitConverter.ToInt32(inputBytes, 2) == 1;
        }

        /// <summary>
        /// Tries to convert a blob CSBL byte array into a blob box one.
        /// </summary>
        /// <param name="inputBytes">The input byte array</param>
        /// <param name="blobBox1">The output blobBox1</param>
        public static bool TryConvertBlobBox1(this byte[] inputBytes, out BlobSpecificationBox1 blobBox1)
        {
            // The out parameter is assigned before the header test, so a caller gets a new, empty
            // box even when the method returns false.
            blobBox1 = new BlobSpecificationBox1();

            if (inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == BlobDataSpecification.BLOB_ID_VERSION && BitConverter.ToInt32(inputBytes, 2) == 1)
            {
                // The shared specification is initialized at most once here, before any entry is
                // read, so later calls skip the step.
                if (!BlobDataSpecification.IsInitialized)
                {
                    SilentToolsBlobSpecification.InitializeBlobData();
                }
                using (var sensorDataStream = new MemoryStream(inputBytes))
                using (var br = new BlobReader(sensorDataStream))
                {
                    // All entries are read in one pass; the sensor entries and the configuration
                    // lookups below both come from this single list.
                    List<IBlobEntry> allBlobEntries = br.ReadBlobEntries();
                    // Accelerometer entries are kept out of this dictionary because a blob may
                    // hold several of them under the same Id. Any other Id that appears twice
                    // makes Add throw an ArgumentException instead of returning false.
                    IDictionary<ushort, IBlobEntry> configuration = new Dictionary<ushort, IBlobEntry>();
                    foreach(var currentBlobEntry in allBlobEntries)
                    {
                        if (currentBlobEntry.Id != SilentToolsBlobSpecification.ID_ACCELEROMETER) //skip accelerometer blob entry
                        {
                            configuration.Add(currentBlobEntry.Id, currentBlobEntry);
                        }
                    }

                    // Each accelerometer entry becomes one AccelerometerSpecification, in blob
                    // order; with none in the blob the list is empty and the loops below do
                    // nothing.
                    blobBox1.Accelerometers = allBlobEntries.Where((currentBlobEntry) => currentBlobEntry.Id == SilentToolsBlobSpecification.ID_ACCELEROMETER).Select((blobEntryAccelerometer) => blobEntryAccelerometer.GetValue<AccelerometerSpecification>()).ToList();

                    if (configuration.ContainsKey(SilentToolsBlobSpecification.ID_FILTER_CUTOFF_FREQUENCY))
                    {
                        // The cutoff frequency is stored as a double and narrowed to float. It is
                        // applied only to accelerometers whose MaxG is 2; every other
                        // accelerometer keeps whatever value it already had.
                        float lowPassFilterCutoffFrequency = (float)configuration.GetValue<double>(SilentToolsBlobSpecification.ID_FILTER_CUTOFF_FREQUENCY);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            if (currentAccelerometer.MaxG == 2)
                            {
                                currentAccelerometer.LowPassFilterCutoffFrequency = lowPassFilterCutoffFrequency;
                            }
                        }
                    }

                    if (configuration.ContainsKey(SilentToolsBlobSpecification.ID_SAMPLE_RATE))
                    {
                        // Unlike the cutoff frequency, the sample rate is copied onto every
                        // accelerometer.
                        float sampleRate = (float)configuration.GetValue<double>(SilentToolsBlobSpecification.ID_SAMPLE_RATE);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            currentAccelerometer.SampleRate = sampleRate;
                        }
                    }

                    if (configuration.ContainsKey(SilentToolsBlobSpecification.ID_PACKET_SAMPLES))
                    {
                        // The int is cast to ushort without a range check, so large values wrap:
                        // 70000 becomes 4464 (70000 − 65536).
                        ushort numberOfSamplesPerPacket = (ushort)configuration.GetValue<int>(SilentToolsBlobSpecification.ID_PACKET_SAMPLES);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            currentAccelerometer.NumberOfSamplesPerPacket = numberOfSamplesPerPacket;
                        }
                    }

                    // Exactly one preset is created and index 0 points to it. The list holds the
                    // same instance, so the later assignments through tempProcessPreset land in
                    // blobBox1.ProcessPresets[0].
                    blobBox1.ProcessPresetIndex = 0;

                    var tempProcessPreset = new ProcessPreset();

                    blobBox1.ProcessPresets = new List<ProcessPreset>(1) { tempProcessPreset };
                    // GetValueOrNull yields a nullable double, and the cast to float? keeps null
                    // when the Id is absent.
                    blobBox1.TemperatureDisplayMinimum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_DISPLAY_MINIMUM);
                    blobBox1.TemperatureDisplayMaximum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_DISPLAY_MAXIMUM);
                    blobBox1.TemperatureWarningLow = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_WARNING_LOW);
                    blobBox1.TemperatureWarningHigh = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_WARNING_HIGH);
                    blobBox1.TemperatureWarningCritical = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_WARNING_CRITICAL);
                    blobBox1.TemperatureCalibrationFactor = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TEMPERATURE_CALIBRATION_FACTOR);
                    blobBox1.ToolSetupOffsetAngle = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TOOL_SETUP_OFFSET_ANGLE);
                    blobBox1.SurfaceRoughnessMinimum = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM);
                    blobBox1.SurfaceRoughnessMaximum = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM);
                    // Each surface-roughness level is passed to NumberOperations.Map with the
                    // source range [SurfaceRoughnessMinimum, SurfaceRoughnessMaximum] and the
                    // target range [0, 1]. A missing level, minimum or maximum is replaced by 0
                    // before the call, so these preset fields are never null. The minimum and
                    // maximum must be assigned before these lines, because they supply the range.
                    tempProcessPreset.SurfaceRoughnessDisplayMinimum = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessDisplayMaximum = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessFinishing = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_FINISHING) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessMedium = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessRoughing = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    blobBox1.DisplacementSearchFrequencyMinimum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_DISPLACEMENT_SEARCH_MINIMUM_HZ);
                    blobBox1.DisplacementSearchFrequencyMaximum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ);
                    blobBox1.VibrationLevelMinimum = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_MINIMUM);
                    blobBox1.VibrationLevelMaximum = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_MAXIMUM);
                    // The vibration display and acceptance levels use the same mapping, with the
                    // source range taken from VibrationLevelMinimum and VibrationLevelMaximum
                    // assigned just above.
                    tempProcessPreset.VibrationLevelDisplayMinimum = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_DISPLAY_MINIMUM) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelDisplayMaximum = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelAcceptable = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_ACCEPTABLE) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelNotAcceptable = NumberOperations.Map(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_LEVEL_NOT_ACCEPTABLE) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    // These three warning levels are fixed constants and are not read from the
                    // blob.
                    blobBox1.VibrationLevelWarningSlight = 0.75f;
                    blobBox1.VibrationLevelWarning = 1;
                    blobBox1.VibrationLevelWarningIntense = 0.3f;
                    blobBox1.VibrationSearchFrequencyMinimum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_SEARCH_MINIMUM_HZ);
                    blobBox1.VibrationSearchFrequencyMaximum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_VIBRATION_SEARCH_MAXIMUM_HZ);
                    blobBox1.InCutRawValueThreshold = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN);
                    // The int is cast to uint? unchecked, so a null stays null but a negative
                    // window size wraps to a large unsigned value.
                    blobBox1.FftWindowSize = (uint?)configuration.GetValueOrNull<int>(SilentToolsBlobSpecification.ID_FFT_WINDOW_SIZE);
                    blobBox1.ToolInformation = new ToolMetadata()
                    {
                        MaxLoad = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TOOL_MAX_LOAD),
                        MaxCoolantPressure = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TOOL_MAX_COOLANT_PRESSURE),
                        CommonName = configuration.GetValueOrNull<string>(SilentToolsBlobSpecification.ID_TOOL_COMMON_NAME),
                        AdapterName = configuration.GetValueOrNull<string>(SilentToolsBlobSpecification.ID_TOOL_ADAPTER_NAME),
                    };
                    // The blob stores minutes and the preset stores seconds, so the value is
                    // multiplied by 60 and truncated toward zero: 2.5 becomes 150 and 0.51 becomes
                    // 30 (from 30.6). A missing value stays null because null * 60 is null.
                    tempProcessPreset.InsertDurationSecondsWarning = (int?)(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_INSERT_DURATION_MINUTES_WARNING) * 60);
                    tempProcessPreset.InsertDurationSecondsWarningOver = (int?)(configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_INSERT_DURATION_MINUTES_WARNING_OVER) * 60);
                    // Both in-cut safe times use the same unchecked int-to-uint? cast as
                    // FftWindowSize.
                    blobBox1.InCutSafeTimeMillisecondsIn = (uint?)configuration.GetValueOrNull<int>(SilentToolsBlobSpecification.ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN);
                    blobBox1.InCutSafeTimeMillisecondsOut = (uint?)configuration.GetValueOrNull<int>(SilentToolsBlobSpecification.ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT);
                    blobBox1.InCutThreshold = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_IN_CUT_THRESHOLD);
                    // Returning from inside the using blocks still disposes the reader and the
                    // stream.
                    return true;
                }

            }
            else
            {
                // A header mismatch returns false and leaves blobBox1 as the empty object created
                // at the start.
                return false;
            }
        }


        /// <summary>
        /// Tries to convert a blob CSBL byte array into a blob box two.
        /// </summary>
        /// <param name="inputBytes">The input byte array</param>
        /// <param name="blobBox2">The output blobBox2</param>
        public static bool TryConvertBlobBox2(this byte[] inputBytes, out BlobSpecificationBox2 blobBox2)
        {
            // As in TryConvertBlobBox1, the out value is a new empty object even when the header
            // test fails.
            blobBox2 = new BlobSpecificationBox2();

            if (inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == BlobDataSpecification.BLOB_ID_VERSION && BitConverter.ToInt32(inputBytes, 2) == 1)
            {
                if (!BlobDataSpecification.IsInitialized)
                {
                    SilentToolsBlobSpecification.InitializeBlobData();
                }
                using (var sensorDataStream = new MemoryStream(inputBytes))
                using (var br = new BlobReader(sensorDataStream))
                {
                    List<IBlobEntry> allBlobEntries = br.ReadBlobEntries();
                    IDictionary<ushort, IBlobEntry> configuration = new Dictionary<ushort, IBlobEntry>();
                    foreach(var currentBlobEntry in allBlobEntries)
                    {
                        // Strain gauge entries are kept out of the dictionary the same way
                        // accelerometer entries are in TryConvertBlobBox1; a duplicate Id among
                        // the remaining entries makes Add throw.
                        if (currentBlobEntry.Id != SilentToolsBlobSpecification.ID_STRAIN_GAUGE) //skip strain gauge blob entry
                        {
                            configuration.Add(currentBlobEntry.Id, currentBlobEntry);
                        }
                    }
                    // This query is lazy. Count() runs GetValue on every strain gauge entry, and
                    // First() enumerates again to convert the first one a second time.
                    IEnumerable<StrainGaugeSpecification> strainGaugeSpecifications =  allBlobEntries.Where((currentBlobEntry) => currentBlobEntry.Id == SilentToolsBlobSpecification.ID_STRAIN_GAUGE).Select((blobEntryStrainGauge) => blobEntryStrainGauge.GetValue<StrainGaugeSpecification>());
                    // With zero strain gauges or more than one, StrainGauge keeps the value it has
                    // on a freshly constructed BlobSpecificationBox2 and the method still returns
                    // true.
                    if (strainGaugeSpecifications.Count() == 1) //Support a single StrainGauge, multiple StrainGauges is not supported in old blob
                    {
                        blobBox2.StrainGauge = strainGaugeSpecifications.First();
                    }
                    // The load limits and warnings are narrowed from double to float, and each
                    // stays null when its Id is absent.
                    blobBox2.LoadForceMaximum = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_LOAD_FORCE_MAXIMUM);
                    blobBox2.LoadForceMaximumX = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_LOAD_FORCE_MAXIMUM_X);
                    blobBox2.LoadForceMaximumY = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_LOAD_FORCE_MAXIMUM_Y);
                    blobBox2.LoadWarningHigh = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_LOAD_WARNING_HIGH);
                    blobBox2.LoadWarningCritical = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_LOAD_WARNING_CRITICAL);
                    blobBox2.InCutRawValueThreshold = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN);
                    // The tool metadata is built exactly as in TryConvertBlobBox1, from the same
                    // four Ids.
                    blobBox2.ToolInformation = new ToolMetadata()
                    {
                        MaxLoad = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TOOL_MAX_LOAD),
                        MaxCoolantPressure = (float?)configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_TOOL_MAX_COOLANT_PRESSURE),
                        CommonName = configuration.GetValueOrNull<string>(SilentToolsBlobSpecification.ID_TOOL_COMMON_NAME),
                        AdapterName = configuration.GetValueOrNull<string>(SilentToolsBlobSpecification.ID_TOOL_ADAPTER_NAME),
                    };
                    blobBox2.InCutThreshold = configuration.GetValueOrNull<double>(SilentToolsBlobSpecification.ID_IN_CUT_THRESHOLD);
                    // Only the header decides the result: a blob with a valid header returns true
                    // even when every setting is missing.
                    return true;
                }

            }
            else
            {
                // A header mismatch returns false with blobBox2 left empty.
                return false;
            }
        }
    }
}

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

        public static bool CheckIfOldOldBlob(this byte[] inputBytes)
        {
            return inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == (uint)0xA && BitConverter.ToInt32(inputBytes, 2) == 1;
        }

        /// <summary>
        /// Tries to convert a blob CSBL byte array into a blob box one.
        /// </summary>
        /// <param name="inputBytes">The input byte array</param>
        /// <param name="blobBox1">The output blobBox1</param>
        public static bool TryConvertBlobBox1(this byte[] inputBytes, out BlobSpecificationBox1 blobBox1)
        {
            blobBox1 = new BlobSpecificationBox1();

            if (inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == (uint)0xA && BitConverter.ToInt32(inputBytes, 2) == 1)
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
                        if (currentBlobEntry.Id != 5) //skip accelerometer blob entry
                        {
                            configuration.Add(currentBlobEntry.Id, currentBlobEntry);
                        }
                    }

                    blobBox1.Accelerometers = allBlobEntries.Where((currentBlobEntry) => currentBlobEntry.Id == 5).Select((blobEntryAccelerometer) => blobEntryAccelerometer.GetValue<AccelerometerSpecification>()).ToList();

                    if (configuration.ContainsKey(32801))
                    {
                        float lowPassFilterCutoffFrequency = (float)configuration.GetValue<double>(32801);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            if (currentAccelerometer.MaxG == 2)
                            {
                                currentAccelerometer.LowPassFilterCutoffFrequency = lowPassFilterCutoffFrequency;
                            }
                        }
                    }

                    if (configuration.ContainsKey(32800))
                    {
                        float sampleRate = (float)configuration.GetValue<double>(32800);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            currentAccelerometer.SampleRate = sampleRate;
                        }
                    }

                    if (configuration.ContainsKey(4))
                    {
                        ushort numberOfSamplesPerPacket = (ushort)configuration.GetValue<int>(4);
                        foreach (var currentAccelerometer in blobBox1.Accelerometers)
                        {
                            currentAccelerometer.NumberOfSamplesPerPacket = numberOfSamplesPerPacket;
                        }
                    }

                    blobBox1.ProcessPresetIndex = 0;

                    var tempProcessPreset = new ProcessPreset();

                    blobBox1.ProcessPresets = new List<ProcessPreset>(1) { tempProcessPreset };
                    blobBox1.TemperatureDisplayMinimum = (float?)configuration.GetValueOrNull<double>((ushort)32768);
                    blobBox1.TemperatureDisplayMaximum = (float?)configuration.GetValueOrNull<double>((ushort)32769);
                    blobBox1.TemperatureWarningLow = (float?)configuration.GetValueOrNull<double>((ushort)32770);
                    blobBox1.TemperatureWarningHigh = (float?)configuration.GetValueOrNull<double>((ushort)32771);
                    blobBox1.TemperatureWarningCritical = (float?)configuration.GetValueOrNull<double>((ushort)32772);
                    blobBox1.TemperatureCalibrationFactor = (float?)configuration.GetValueOrNull<double>((ushort)32773);
                    blobBox1.ToolSetupOffsetAngle = (float?)configuration.GetValueOrNull<double>((ushort)32777);
                    blobBox1.SurfaceRoughnessMinimum = configuration.GetValueOrNull<double>((ushort)32804);
                    blobBox1.SurfaceRoughnessMaximum = configuration.GetValueOrNull<double>((ushort)32805);
                    tempProcessPreset.SurfaceRoughnessDisplayMinimum = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32778) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessDisplayMaximum = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32779) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessFinishing = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32780) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessMedium = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32781) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.SurfaceRoughnessRoughing = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32782) ?? 0, blobBox1.SurfaceRoughnessMinimum ?? 0, blobBox1.SurfaceRoughnessMaximum ?? 0, 0.0, 1.0);
                    blobBox1.DisplacementSearchFrequencyMinimum = (float?)configuration.GetValueOrNull<double>((ushort)32783);
                    blobBox1.DisplacementSearchFrequencyMaximum = (float?)configuration.GetValueOrNull<double>((ushort)32784);
                    blobBox1.VibrationLevelMinimum = configuration.GetValueOrNull<double>((ushort)32806);
                    blobBox1.VibrationLevelMaximum = configuration.GetValueOrNull<double>((ushort)32807);
                    tempProcessPreset.VibrationLevelDisplayMinimum = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32785) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelDisplayMaximum = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32786) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelAcceptable = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32787) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    tempProcessPreset.VibrationLevelNotAcceptable = NumberOperations.Map(configuration.GetValueOrNull<double>((ushort)32788) ?? 0, blobBox1.VibrationLevelMinimum ?? 0, blobBox1.VibrationLevelMaximum ?? 0, 0.0, 1.0);
                    blobBox1.VibrationLevelWarningSlight = 0.75f;
                    blobBox1.VibrationLevelWarning = 1;
                    blobBox1.VibrationLevelWarningIntense = 0.3f;
                    blobBox1.VibrationSearchFrequencyMinimum = (float?)configuration.GetValueOrNull<double>((ushort)32789);
                    blobBox1.VibrationSearchFrequencyMaximum = (float?)configuration.GetValueOrNull<double>((ushort)32790);
                    blobBox1.InCutRawValueThreshold = configuration.GetValueOrNull<double>((ushort)32794);
                    blobBox1.FftWindowSize = (uint?)configuration.GetValueOrNull<int>((ushort)0x0003);
                    blobBox1.ToolInformation = new ToolMetadata()
                    {
                        MaxLoad = (float?)configuration.GetValueOrNull<double>((ushort)32809),
                        MaxCoolantPressure = (float?)configuration.GetValueOrNull<double>((ushort)32810),
                        CommonName = configuration.GetValueOrNull<string>((ushort)0x4000),
                        AdapterName = configuration.GetValueOrNull<string>((ushort)0x4001),
                    };
                    tempProcessPreset.InsertDurationSecondsWarning = (int?)(configuration.GetValueOrNull<double>((ushort)32798) * 60);
                    tempProcessPreset.InsertDurationSecondsWarningOver = (int?)(configuration.GetValueOrNull<double>((ushort)32799) * 60);
                    blobBox1.InCutSafeTimeMillisecondsIn = (uint?)configuration.GetValueOrNull<int>((ushort)1);
                    blobBox1.InCutSafeTimeMillisecondsOut = (uint?)configuration.GetValueOrNull<int>((ushort)2);
                    blobBox1.InCutThreshold = configuration.GetValueOrNull<double>((ushort)32808);
                    return true;
                }

            }
            else
            {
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
            blobBox2 = new BlobSpecificationBox2();

            if (inputBytes.Length >= 6 && BitConverter.ToUInt16(inputBytes, 0) == (uint)0xA && BitConverter.ToInt32(inputBytes, 2) == 1)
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
                        if (currentBlobEntry.Id != 6) //skip strain gauge blob entry
                        {
                            configuration.Add(currentBlobEntry.Id, currentBlobEntry);
                        }
                    }
                    IEnumerable<StrainGaugeSpecification> strainGaugeSpecifications =  allBlobEntries.Where((currentBlobEntry) => currentBlobEntry.Id == 6).Select((blobEntryStrainGauge) => blobEntryStrainGauge.GetValue<StrainGaugeSpecification>());
                    if (strainGaugeSpecifications.Count() == 1) //Support a single StrainGauge, multiple StrainGauges is not supported in old blob
                    {
                        blobBox2.StrainGauge = strainGaugeSpecifications.First();
                    }
                    blobBox2.LoadForceMaximum = (float?)configuration.GetValueOrNull<double>((ushort)32776);
                    blobBox2.LoadForceMaximumX = (float?)configuration.GetValueOrNull<double>((ushort)32802);
                    blobBox2.LoadForceMaximumY = (float?)configuration.GetValueOrNull<double>((ushort)32803);
                    blobBox2.LoadWarningHigh = (float?)configuration.GetValueOrNull<double>((ushort)32774);
                    blobBox2.LoadWarningCritical = (float?)configuration.GetValueOrNull<double>((ushort)32775);
                    blobBox2.InCutRawValueThreshold = configuration.GetValueOrNull<double>((ushort)32796);
                    blobBox2.ToolInformation = new ToolMetadata()
                    {
                        MaxLoad = (float?)configuration.GetValueOrNull<double>((ushort)32809),
                        MaxCoolantPressure = (float?)configuration.GetValueOrNull<double>((ushort)32810),
                        CommonName = configuration.GetValueOrNull<string>((ushort)0x4000),
                        AdapterName = configuration.GetValueOrNull<string>((ushort)0x4001),
                    };
                    blobBox2.InCutThreshold = configuration.GetValueOrNull<double>((ushort)32808);
                    return true;
                }

            }
            else
            {
                return false;
            }
        }
    }
}

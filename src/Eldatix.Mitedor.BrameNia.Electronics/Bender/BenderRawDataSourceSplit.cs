/*
 * Splits a stream of BenderRawData into four lazily evaluated outputs: two strain channels,
 * temperature and relative humidity. Each lazy source reads input.Output only when it is asked for
 * a value, so it reflects the current input record. Init must run before use, because it creates
 * the sources and registers them with AddOutput. The registration order (strain 0, strain 1,
 * temperature, humidity) fixes the output index that the invalidation flags refer to.
 */
using Eldatix.Mitedor.Common.Processing;
using System;
using TDM = Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Bender
{
    internal class BenderRawDataSourceSplit : RawDataSourceSplitBase<BenderRawData>
    {
        private LazyDataSource<uint[]> strainGauge0Source;
        private LazyDataSource<uint[]> strainGauge1Source;
        private LazyDataSource<ushort> temperatureSource;
        private LazyDataSource<ushort> relativeHumiditySource;

        [TDM.RecordingValue("StrainRaw0", TDM.DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, SensorIndex = 0)]
        public ISingleDataSource<uint[]> StrainGauge0 => strainGauge0Source;

        [TDM.RecordingValue("StrainRaw1", TDM.DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, SensorIndex = 1)]
        public ISingleDataSource<uint[]> StrainGauge1 => strainGauge1Source;

        [TDM.RecordingValue("TemperatureRaw", TDM.DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1")]
        public ISingleDataSource<ushort> Temperature => temperatureSource;

        [TDM.RecordingValue("RelativeHumidityRaw", TDM.DataClassification.Raw, "fa03d291-6366-4e99-8859-8e41c0379367")]
        public ISingleDataSource<ushort> RelativeHumidity => relativeHumiditySource;

        public BenderRawDataSourceSplit(ISingleDataSource<BenderRawData> input) : base(input)
        {
        }

        protected override void Init(params object[] initParameters)
        {
            // Lists the same four types, in the same order, as the AddOutput calls below.
            OutputTypes = new[]
            {
                typeof(uint[]),
                typeof(uint[]),
                typeof(ushort),
                typeof(ushort)
            };

            strainGauge0Source = new LazyDataSource<uint[]>(() => input.Output.StrainGaugeSamples[0]);
            strainGauge1Source = new LazyDataSource<uint[]>(ProcessStrain1);
            temperatureSource = new LazyDataSource<ushort>(() => input.Output.Temperature);
            relativeHumiditySource = new LazyDataSource<ushort>(() => input.Output.RelativeHumidity);

            AddOutput(StrainGauge0);
            AddOutput(StrainGauge1);
            AddOutput(Temperature);
            AddOutput(RelativeHumidity);

        }

        /// <summary>
        /// Only Combined records hold channel 1 at index 1. Any other record has a single array,
        /// where index 1 would be out of range, so index 0 is used instead.
        /// </summary>
        private uint[] ProcessStrain1()
        {
            if (input.Output.StreamingMode != BenderStreamingMode.Combined) // separate packets carry a single channel
            {
                return input.Output.StrainGaugeSamples[0];
            }
            return input.Output.StrainGaugeSamples[1];
        }

        /// <summary>
        /// For single-channel records, only the output that matches ChannelId is flagged, so a
        /// channel-0 packet is not also published as strain 1. Math.Abs(id - 1) maps 0 to 1 and 1
        /// to 0, which clears the other strain output. For example, ChannelId 1 sets flag 1 and
        /// clears flag 0. The flags are set before the base call so that call sees them.
        /// </summary>
        protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            if (input.Output.StreamingMode == BenderStreamingMode.SeparatePackets)
            {
                _invalidateOutputIndex[input.Output.ChannelId.Value] = true;
                _invalidateOutputIndex[Math.Abs(input.Output.ChannelId.Value - 1)] = false;
            }

            base.Inputs_Invalidated(sender, args);
        }
    }
}

/*
 * Splits a PacmanRawData stream into separate outputs: three accelerometer sample buffers, four
 * raw ADC readings, a temperature reading and a relative-humidity reading. Each output is a
 * LazyDataSource whose lambda reads one field of the input's current Output. Init builds the
 * sources and registers them with AddOutput in the same order as OutputTypes, so positions 0–2 are
 * accelerometer, 3–6 ADC, 7 temperature and 8 humidity. SetActiveChannelIndexes then sets the
 * active positions of _invalidateOutputIndex to true.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Pacman
{
    internal class PacmanRawDataSourceSplit : RawDataSourceSplitBase<PacmanRawData>
    {
        #region Accelerometer data sources

        /// <summary>
        /// One lazy source per accelerometer channel. The slots are filled only in Init, so the
        /// Accelerometer properties return null before Init runs.
        /// </summary>
        private readonly LazyDataSource<ushort[]>[] accelerometerSource = new LazyDataSource<ushort[]>[3];

        /// <summary>
        /// All three accelerometer outputs share one recording identifier and differ only by
        /// SensorIndex. IsBufferedSampling is set because each value is a whole ushort[] buffer.
        /// </summary>
        [RecordingValue("AccelerometerRaw0", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 0)]
        public ISingleDataSource<ushort[]> Accelerometer0 => accelerometerSource[0];

        [RecordingValue("AccelerometerRaw1", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 1)]
        public ISingleDataSource<ushort[]> Accelerometer1 => accelerometerSource[1];

        [RecordingValue("AccelerometerRaw2", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 2)]
        public ISingleDataSource<ushort[]> Accelerometer2 => accelerometerSource[2];

        #endregion Accelerometer data sources

        #region RawADCs data sources

        private readonly LazyDataSource<ushort>[] rawAdcSource = new LazyDataSource<ushort>[4];

        [RecordingValue("AdcRaw0", DataClassification.Raw, "446d9d93-e61d-4a89-9497-f5ac1b143b7c", SensorIndex = 0)]
        public ISingleDataSource<ushort> Adc0 => rawAdcSource[0];

        [RecordingValue("AdcRaw1", DataClassification.Raw, "446d9d93-e61d-4a89-9497-f5ac1b143b7c", SensorIndex = 1)]
        public ISingleDataSource<ushort> Adc1 => rawAdcSource[1];

        [RecordingValue("AdcRaw2", DataClassification.Raw, "446d9d93-e61d-4a89-9497-f5ac1b143b7c", SensorIndex = 2)]
        public ISingleDataSource<ushort> Adc2 => rawAdcSource[2];

        [RecordingValue("AdcRaw3", DataClassification.Raw, "446d9d93-e61d-4a89-9497-f5ac1b143b7c", SensorIndex = 3)]
        public ISingleDataSource<ushort> Adc3 => rawAdcSource[3];

        #endregion RawADCs data sources

        #region Temperature/ relative humidity data sources

        private LazyDataSource<ushort> temperatureSource;

        [RecordingValue("TemperatureRaw", DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1")]
        public ISingleDataSource<ushort> Temperature => temperatureSource;

        private LazyDataSource<ushort> relativeHumiditySource;

        [RecordingValue("RelativeHumidityRaw", DataClassification.Raw, "fa03d291-6366-4e99-8859-8e41c0379367")]
        public ISingleDataSource<ushort> RelativeHumidity => relativeHumiditySource;

        #endregion Temperature/ relative humidity data sources

        /// <summary>
        /// Init expects its first init parameter to be an int[] of active channel indexes.
        /// </summary>
        public PacmanRawDataSourceSplit(ISingleDataSource<PacmanRawData> input, params int[] activeChannelIndexes) : base(input, activeChannelIndexes)
        {
        }

        protected override void Init(params object[] initParameters)
        {
            // Anything other than an int[] throws InvalidCastException here. A null array passes
            // the cast but fails in the foreach of SetActiveChannelIndexes.
            var activeStreamIndexes = (int[])initParameters[0];

            OutputTypes = new[]
            {
                typeof(ushort[]), typeof(ushort[]), typeof(ushort[]), // Accemeter raw samples
                typeof(ushort), typeof(ushort), typeof(ushort), typeof(ushort), // Raw  ADCs
                typeof(ushort), typeof(ushort) // Temperature, Relative Humidity
            };

            for (var i = 0; i < accelerometerSource.Length; i++)
            {
                // Copies the loop variable so each lambda keeps its own index. Capturing i
                // directly would make every source read index 3, its value after the loop ends.
                var iLocal = i;
                accelerometerSource[i] = new LazyDataSource<ushort[]>(() => input.Output.AccelerometerSamples[iLocal]);
                AddOutput(accelerometerSource[i]);
            }

            // Sets the entries to false first, so that after SetActiveChannelIndexes runs at the
            // end only the active indexes are true.
            _invalidateOutputIndex.Populate(false);
            for (var i = 0; i < rawAdcSource.Length; i++)
            {
                var iLocal = i;
                rawAdcSource[i] = new LazyDataSource<ushort>(() => input.Output.RawAdcValues[iLocal]);
                AddOutput(rawAdcSource[i]);
            }

            temperatureSource = new LazyDataSource<ushort>(() => input.Output.TemperatureSample);
            relativeHumiditySource = new LazyDataSource<ushort>(() => input.Output.RelativeHumidity);
            AddOutput(Temperature);
            AddOutput(RelativeHumidity);
            // Example: active indexes [0, 2] leave entries 0 and 2 true and the rest false.
            SetActiveChannelIndexes(activeStreamIndexes);
        }

        /// <summary>
        /// Sets the entry for each given index to true and clears none, so indexes marked by an
        /// earlier call stay true.
        /// </summary>
        public void SetActiveChannelIndexes(params int[] activeChannelIndexes)
        {
            foreach (var activeChannelIndex in activeChannelIndexes)
            {
                _invalidateOutputIndex[activeChannelIndex] = true;
            }
        }
    }
}

/*
 * Splits BobbenRawData into five lazily evaluated outputs: three accelerometer channels and two
 * temperatures (PCB and external). Each lazy source indexes into input.Output when it is read, so
 * it serves the current record. Init takes the active channel indexes as its first init parameter.
 * It registers the outputs in the order accelerometer 0–2, then temperature 3–4, and marks only
 * the active indexes for invalidation. BobbenSensor supplies [0, 1, 2] through
 * GetRawDataSplitSourceParameters.
 */
#nullable enable
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using TDM = Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Bobben
{
    internal class BobbenRawDataSourceSplit : RawDataSourceSplitBase<BobbenRawData>
    {
        /// <summary>
        /// These array lengths set how many outputs Init creates, and OutputTypes lists the five
        /// types in the same order.
        /// </summary>
        private readonly LazyDataSource<short[]>[] accelerometerSource = new LazyDataSource<short[]>[3];
        private readonly LazyDataSource<ushort>[] temperatureSource = new LazyDataSource<ushort>[2];

        [TDM.RecordingValue("AccelerometerRaw0", TDM.DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 0)]
        public ISingleDataSource<short[]> Accelerometer0 => accelerometerSource[0];

        [TDM.RecordingValue("AccelerometerRaw1", TDM.DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 1)]
        public ISingleDataSource<short[]> Accelerometer1 => accelerometerSource[1];

        [TDM.RecordingValue("AccelerometerRaw2", TDM.DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 2)]
        public ISingleDataSource<short[]> Accelerometer2 => accelerometerSource[2];

        [TDM.RecordingValue("TemperatureRaw", TDM.DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1", SensorIndex = 0)]
        public ISingleDataSource<ushort> TemperaturePcb => temperatureSource[0];

        [TDM.RecordingValue("TemperatureRaw", TDM.DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1", SensorIndex = 1)]
        public ISingleDataSource<ushort> TemperatureExternal => temperatureSource[1];
        public BobbenRawDataSourceSplit(ISingleDataSource<BobbenRawData> input, params int[] activeChannelIndexes) : base(input, activeChannelIndexes)
        {
        }

        protected override void Init(params object[] initParameters)
        {
            var accelerometerChannelCount = accelerometerSource.Length;
            var temperatureChannelCount = temperatureSource.Length;
            // This parameter must be an int[]; any other type throws InvalidCastException here.
            var activeChannelIndexes = (int[])initParameters[0];

            OutputTypes = new[]
            {
                typeof(short[]),
                typeof(short[]),
                typeof(short[]),
                typeof(ushort),
                typeof(ushort)
            };

            for (var i = 0; i < accelerometerChannelCount; ++i)
            {
                // Without the copy, every lambda would share i, which ends at the array length, so
                // any read would index past the sample arrays.
                var iLocal = i; // Make local copy to capture in lambda expression
                accelerometerSource[i] = new LazyDataSource<short[]>(() => input.Output.AccelerometerSamples[iLocal]);

                AddOutput(accelerometerSource[i]);
            }
            // Clear the invalidation flag for every output
            _invalidateOutputIndex.Populate(false);

            for (var i = 0; i < temperatureChannelCount; ++i)
            {
                var iLocal = i; // Make local copy to capture in lambda expression
                temperatureSource[i] = new LazyDataSource<ushort>(() => input.Output.TemperatureSamples[iLocal]);

                AddOutput(temperatureSource[i]);
            }
            // Runs last so the flags it sets are not wiped by the Populate call above.
            SetActiveChannelIndexes(activeChannelIndexes);
        }
        /// <summary>
        /// Only sets flags to true and never clears earlier ones, so a second call adds to the
        /// active set. Indexes follow registration order; for example, passing 3 marks
        /// TemperaturePcb.
        /// </summary>
        public void SetActiveChannelIndexes(params int[] activeChannelIndexes)
        {
            foreach (int index in activeChannelIndexes)
            {
                _invalidateOutputIndex[index] = true;
            }
        }
    }
}

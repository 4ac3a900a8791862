/*
 * Splits each Box3 raw packet into four ushort array outputs: voltage, current, accumulated charge
 * used and temperature. Each output is its own raw recording value. Init fills the four lazy
 * sources, declares one output type per source and adds the sources as outputs in that same order.
 * The public properties read the sources by index, so their indexes, the OutputTypes entries and
 * the AddOutput order all follow one sequence.
 */
using System;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box3
{
    internal class Box3RawDataSourceSplit : RawDataSourceSplitBase<Box3RawData>
    {


        [RecordingValue("VoltageRaw", DataClassification.Raw, "c5daa13c-e23f-442c-ad03-acbdbe678d67", IsBufferedSampling = true)]
        public ISingleDataSource<ushort[]> Voltage => sources[0];

        [RecordingValue("CurrentRaw", DataClassification.Raw, "df5a2620-9799-4d03-bc04-642e013c4c7e", IsBufferedSampling = true)]
        public ISingleDataSource<ushort[]> Current => sources[1];

        [RecordingValue("AccumulatedChargeUsedRaw", DataClassification.Raw, "c2513e32-e162-47af-bc0f-2784b39169b0", IsBufferedSampling = true)]
        public ISingleDataSource<ushort[]> AccumulatedChargeUsed => sources[2];

        [RecordingValue("TemperatureRaw", DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1", IsBufferedSampling = true)]
        public ISingleDataSource<ushort[]> Temperature => sources[3];

        /// <summary>
        /// C# runs field initializers before the base constructor, so this array exists whenever
        /// Init runs, even when it is called from the base constructor; its slots stay null until
        /// Init fills them.
        /// </summary>
        private readonly LazyDataSource<ushort[]>[] sources = new LazyDataSource<ushort[]>[4];

        public Box3RawDataSourceSplit(ISingleDataSource<Box3RawData> input) : base(input)
        {
        }

        /// <summary>
        /// Sets the outputTypes and initializes the source objects. 
        /// </summary>
        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new Type[]
            {
                typeof(ushort[]),typeof(ushort[]),typeof(ushort[]),typeof(ushort[])
            };

            // Each lambda reads input.Output when it is invoked, not when Init runs, so a source
            // yields the field of whatever packet the input holds at that moment.
            sources[0] = new LazyDataSource<ushort[]>(() => input.Output.Voltage);
            sources[1] = new LazyDataSource<ushort[]>(() => input.Output.Current);
            sources[2] = new LazyDataSource<ushort[]>(() => input.Output.AccumulatedChargeUsed);
            sources[3] = new LazyDataSource<ushort[]>(() => input.Output.Temperature);

            foreach (var item in sources)
            {
                AddOutput(item);
            }
        }
    }
}

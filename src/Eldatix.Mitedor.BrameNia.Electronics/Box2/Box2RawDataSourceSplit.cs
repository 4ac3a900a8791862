/*
 * Splits a stream of Box2RawData into two uint[] outputs, one per strain gauge channel. Both lazy
 * outputs read the same StrainGaugeSamples from the current input, so which output a buffer
 * belongs to is decided only by which one gets invalidated.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

internal class Box2RawDataSourceSplit : RawDataSourceSplitBase<Box2RawData>
{
    private readonly LazyDataSource<uint[]>[] sources = new LazyDataSource<uint[]>[2];

    [RecordingValue("StrainRaw0", DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, SensorIndex = 0)]
    public ISingleDataSource<uint[]> StrainGauge0 => sources[0];

    [RecordingValue("StrainRaw1", DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, SensorIndex = 1)]
    public ISingleDataSource<uint[]> StrainGauge1 => sources[1];

    public Box2RawDataSourceSplit(ISingleDataSource<Box2RawData> input) : base(input)
    {
    }

    protected override void Init(params object[] initParameters)
    {
        OutputTypes = [typeof(uint[]), typeof(uint[])];

        for (var i = 0; i < sources.Length; i++)
        {
            sources[i] = new LazyDataSource<uint[]>(() => input.Output.StrainGaugeSamples);
            AddOutput(sources[i]);
        }
    }

    protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        // Only the output whose index equals the packet's ChannelId is invalidated, and the other
        // is explicitly cleared. For example, ChannelId 1 marks index 1 true and index |1 - 1| = 0
        // false.
        _invalidateOutputIndex[input.Output.ChannelId] = true;

        _invalidateOutputIndex[Math.Abs(input.Output.ChannelId - 1)] = false;
        base.Inputs_Invalidated(sender, args);
    }
}

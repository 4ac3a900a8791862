/*
 * Splits each Box1RawData sample from one input source into six separate raw outputs: five
 * buffered accelerometer channels and one temperature value. Init builds a LazyDataSource per
 * output whose delegate reads the matching field of input.Output, registers them with AddOutput in
 * a fixed order, and marks only the requested channel indexes as active. The active set lives in
 * the base class's _invalidateOutputIndex flags, which SetActiveChannelIndexes can extend later.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box1;

internal class Box1RawDataSourceSplit : RawDataSourceSplitBase<Box1RawData>
{
    /// <summary>
    /// Slots 0–2 are the 2G sensors and 3–4 the 50G sensors, matching each property's SensorIndex
    /// and its output position.
    /// </summary>
    private readonly LazyDataSource<ushort[]>[] accelerometerSource = new LazyDataSource<ushort[]>[5];
    private LazyDataSource<ushort> temperatureSource;

    #region Visible Outputs

    [RecordingValue("Accelerometer2GRaw0", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 0)]
    public ISingleDataSource<ushort[]> Accelerometer2G0 => accelerometerSource[0];

    [RecordingValue("Accelerometer2GRaw1", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 1)]
    public ISingleDataSource<ushort[]> Accelerometer2G1 => accelerometerSource[1];

    [RecordingValue("Accelerometer2GRaw2", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 2)]
    public ISingleDataSource<ushort[]> Accelerometer2G2 => accelerometerSource[2];

    [RecordingValue("Accelerometer50GRaw0", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 3)]
    public ISingleDataSource<ushort[]> Accelerometer50G0 => accelerometerSource[3];

    [RecordingValue("Accelerometer50GRaw1", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, SensorIndex = 4)]
    public ISingleDataSource<ushort[]> Accelerometer50G1 => accelerometerSource[4];

    [RecordingValue("TemperatureRaw", DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1")]
    public ISingleDataSource<ushort> Temperature => temperatureSource;

    #endregion

    public Box1RawDataSourceSplit(ISingleDataSource<Box1RawData> input,
        params int[] activeChannelIndexes)
        : base(input,
            activeChannelIndexes)
    {
    }

    protected override void Init(params object[] initParameters)
    {
        // The first init parameter must be an int array, or this cast throws.
        var activeChannelIndexes = (int[])initParameters[0];

        #region Outputs

        // These positions must follow the AddOutput order below, so index 5 is Temperature.
        OutputTypes = new[]
        {
            typeof(ushort[]), // Accelerometer2G(0)
            typeof(ushort[]), // Accelerometer2G(1)
            typeof(ushort[]), // Accelerometer2G(2)
            typeof(ushort[]), // Accelerometer50G(0)
            typeof(ushort[]), // Accelerometer50G(1)
            typeof(ushort),   // Temperature
        };

        for (int i = 0; i < accelerometerSource.Length; i++)
        {
            // A per-iteration copy is needed because a closure over i would see its final value 5
            // and index past the samples array.
            int iLocal = i;
            accelerometerSource[i] = new LazyDataSource<ushort[]>(() => input.Output.AccelerometerSamples[iLocal]);

            AddOutput(accelerometerSource[i]);
        }

        // Clears every flag first, so channels not listed in activeChannelIndexes stay inactive.
        _invalidateOutputIndex.Populate(false);

        temperatureSource = new LazyDataSource<ushort>(() => input.Output.TemperatureSample);
        // Registered last, so temperature takes output index 5.
        AddOutput(Temperature);

        #endregion

        SetActiveChannelIndexes(activeChannelIndexes);
    }

    /// <summary>
    /// Flags can only be turned on here and are never cleared, so calling
    /// SetActiveChannelIndexes(0, 5) adds Accelerometer2G0 and Temperature to whatever is already
    /// active.
    /// </summary>
    public void SetActiveChannelIndexes(params int[] activeChannelIndexes)
    {
        // Activate selected sensors
        foreach (var activeChannelIndex in activeChannelIndexes)
        {
            // Each value is an output position from 0 to 5, not a SensorIndex.
            _invalidateOutputIndex[activeChannelIndex] = true;
        }
    }
}

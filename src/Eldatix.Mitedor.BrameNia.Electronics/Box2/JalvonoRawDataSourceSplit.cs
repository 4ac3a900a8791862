/*
 * Splits each JalvonoRawData sample into seven raw outputs: two strain-gauge buffers, three
 * accelerometer buffers, temperature and relative humidity. Init creates a LazyDataSource per
 * output whose delegate reads the matching field of input.Output and registers them in index order
 * 0 to 6. It has no fixed channel selection. Instead, each time the input is invalidated,
 * Inputs_Invalidated recomputes which outputs are valid from which fields of the current sample
 * are present, then defers to the base handler.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box2;

internal class JalvonoRawDataSourceSplit : RawDataSourceSplitBase<JalvonoRawData>
{
    /// <summary>
    /// Two strain-gauge slots at output indexes 0–1, followed by three accelerometer slots at
    /// indexes 2–4.
    /// </summary>
    private readonly LazyDataSource<uint[]>[] strainGaugeSource = new LazyDataSource<uint[]>[2];
    private readonly LazyDataSource<int[]>[] accelerometerSource = new LazyDataSource<int[]>[3];
    private LazyDataSource<int> temperatureSource;
    private LazyDataSource<int> relativeHumiditySource;

    [RecordingValue("StrainRaw0", DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, BufferInterfaceType = typeof(IStrainSource), SensorIndex = 0)]
    public ISingleDataSource<uint[]> StrainGauge0 => strainGaugeSource[0];

    [RecordingValue("StrainRaw1", DataClassification.Raw, "6c8f6ac9-2d21-4c8e-976b-2e063c390aed", IsBufferedSampling = true, BufferInterfaceType = typeof(IStrainSource), SensorIndex = 1)]
    public ISingleDataSource<uint[]> StrainGauge1 => strainGaugeSource[1];

    [RecordingValue("AccelerometerRaw0", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, BufferInterfaceType = typeof(IAccelerometerSource), SensorIndex = 0)]
    public ISingleDataSource<int[]> Accelerometer0 => accelerometerSource[0];

    [RecordingValue("AccelerometerRaw1", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, BufferInterfaceType = typeof(IAccelerometerSource), SensorIndex = 1)]
    public ISingleDataSource<int[]> Accelerometer1 => accelerometerSource[1];

    [RecordingValue("AccelerometerRaw2", DataClassification.Raw, "f5781a80-5bbc-44cb-9c0a-cfec193d827c", IsBufferedSampling = true, BufferInterfaceType = typeof(IAccelerometerSource), SensorIndex = 2)]
    public ISingleDataSource<int[]> Accelerometer2 => accelerometerSource[2];

    [RecordingValue("TemperatureRaw", DataClassification.Raw, "13f97835-3ec6-4388-9dbd-01ba9e0242f1")]
    public ISingleDataSource<int> Temperature => temperatureSource;

    [RecordingValue("RelativeHumidityRaw", DataClassification.Raw, "fa03d291-6366-4e99-8859-8e41c0379367")]
    public ISingleDataSource<int> RelativeHumidity => relativeHumiditySource;

    public JalvonoRawDataSourceSplit(ISingleDataSource<JalvonoRawData> input) : base(input)
    {
    }

    protected override void Init(params object[] initParameters)
    {
        // The order must match the AddOutput calls: strain 0–1, accelerometer 2–4, temperature 5,
        // humidity 6.
        OutputTypes = new[]
        {
            typeof(uint[]),
            typeof(uint[]),
            typeof(int[]),
            typeof(int[]),
            typeof(int[]),
            typeof(int),
            typeof(int)
        };

        for (int i = 0; i < strainGaugeSource.Length; i++)
        {
            // The loop variable is copied so each delegate keeps its own index rather than the
            // final value of i.
            int iLocal = i;
            strainGaugeSource[i] = new LazyDataSource<uint[]>(() => input.Output.StrainGaugeSamples[iLocal]);
        }        
        
        for (int i = 0; i < accelerometerSource.Length; i++)
        {
            int iLocal = i;
            accelerometerSource[i] = new LazyDataSource<int[]>(() => input.Output.AccelerometerSamples[iLocal]);
        }

        // A missing temperature or humidity reads as 0. Whether it counts as valid is decided
        // separately by the HasValue checks in Inputs_Invalidated.
        temperatureSource = new LazyDataSource<int>(() => input.Output.TemperatureSample ?? 0);
        relativeHumiditySource = new LazyDataSource<int>(() => input.Output.RelativeHumidity ?? 0);

        // The call order sets the output indexes that Inputs_Invalidated writes by number.
        AddOutput(StrainGauge0);
        AddOutput(StrainGauge1);
        AddOutput(Accelerometer0);
        AddOutput(Accelerometer1);
        AddOutput(Accelerometer2);
        AddOutput(Temperature);
        AddOutput(RelativeHumidity);
    }

    /// <summary>
    /// The flags are refreshed on every invalidation, so a channel that is absent in one sample and
    /// present in the next switches back on.
    /// </summary>
    protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        {
            // StrainGauge0, StrainGauge1
            bool validStrainGaugeChannels = input.Output.StrainGaugeSamples != null;
            // One null check covers both strain channels: a missing array disables both, even if
            // only one sensor is absent.
            _invalidateOutputIndex[0] = validStrainGaugeChannels;
            _invalidateOutputIndex[1] = validStrainGaugeChannels;
        }

        {
            // Accelerometer0, Accelerometer1, Accelerometer2
            bool validAccelerometerChannels = input.Output.AccelerometerSamples != null;
            // Like the strain check, a single null test switches all three accelerometer outputs
            // together.
            _invalidateOutputIndex[2] = validAccelerometerChannels;
            _invalidateOutputIndex[3] = validAccelerometerChannels;
            _invalidateOutputIndex[4] = validAccelerometerChannels;
        }

        {
            // Temperature
            bool validTemperatureChannel = input.Output.TemperatureSample.HasValue;
            // An absent reading disables only this output, even though its delegate would still
            // yield 0.
            _invalidateOutputIndex[5] = validTemperatureChannel;
        }

        {
            // RelativeHumidity
            bool validRelativeHumidityChannel = input.Output.RelativeHumidity.HasValue;
            _invalidateOutputIndex[6] = validRelativeHumidityChannel;
        }

        // The flags are set before the base handler runs, so it sees this sample's validity.
        base.Inputs_Invalidated(sender, args);
    }
}

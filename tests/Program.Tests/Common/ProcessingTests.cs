/*
 * Tests the processing units: a DataSource pushes each value with an optional index, and units
 * built on sources recompute and pass their output on. The cases cover chaining, waiting for two
 * inputs, lookup tables, multi-input combinations, a frequency-domain integrator, a moving FFT and
 * a time integrator.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Program.Tests.Common;

public class ProcessingTests
{
    /// <summary>
    /// A fixed UTC start gives reproducible indexes through ToBinary.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ValuePushedIntoADataSourceReachesTheChainedUnitsOutput()
    {
        var a = new DataSource<double>();
        var b = new DataSource<double>(10);
        var sum = new Add(a, b);
        var scaled = new MultiplyConstant(new AddConstant(sum, 1), 2);
        var outputs = new List<double>();
        scaled.Subscribe(outputs.Add);

        // b already holds 10, so a single push on a gives (4 + 10 + 1) × 2 = 30 at once, and a's
        // index travels to the end of the chain.
        a.AddData(4, Start.ToBinary());

        Assert.Equal(new[] { 30d }, outputs);
        Assert.Equal(Start.ToBinary(), scaled.Index);
    }

    [Fact]
    public void DualInputUnitWaitsForBothInputsOnlyWhenAskedAndNotForAConstant()
    {
        var a = new DataSource<double>();
        var b = new DataSource<double>();
        // With waitForBoth, Subtract raises Invalidated only once both sources have new data,
        // while the Multiply with a Constant recomputes on a alone: 5 × 3 = 15, then 5 − 2 = 3
        // after b arrives.
        var waiting = new Subtract(a, b, waitForBoth: true);
        var withConstant = new Multiply(a, new Constant<double>(3), waitForBoth: true);
        var waitingCount = 0;
        var withConstantCount = 0;
        waiting.Invalidated += (_, _) => waitingCount++;
        withConstant.Invalidated += (_, _) => withConstantCount++;

        a.AddData(5);
        Assert.Equal(0, waitingCount);
        Assert.Equal(1, withConstantCount);
        Assert.Equal(15, withConstant.Output);

        b.AddData(2);
        Assert.Equal(1, waitingCount);
        Assert.Equal(3, waiting.Output);
    }

    [Fact]
    public void LookupTableHoldsTheNearestEndValueOutsideItsIndexes()
    {
        // As the thermometer: resistances rise, temperatures fall.
        var resistance = new DataSource<double>();
        var temperature = new LookupTable(new DataSource<double[]>(new[] { 1000d, 2000, 4000 }), new DataSource<double[]>(new[] { 50d, 25, 0 }), resistance);

        resistance.AddData(3000);
        // 3000 lies halfway between 2000 and 4000, so the temperature lies halfway between 25 and
        // 0.
        Assert.Equal(12.5, temperature.Output);
        resistance.AddData(9000);
        // 9000 is past the highest index, so the last value holds; 500 is below the first index,
        // giving the first value, 50.
        Assert.Equal(0, temperature.Output);
        resistance.AddData(500);
        Assert.Equal(50, temperature.Output);
    }

    [Fact]
    public void MultiInputUnitsCombineTheirInputsAndValidateWhatTheyAreGiven()
    {
        var x = new DataSource<double>(2);
        var y = new DataSource<double>(double.NaN);
        var combination = new LinearCombination(new[] { 3d, 4d, 1d }, false, x, new DataSource<double>(5));

        // Three constants for two inputs: one factor per input and the last constant added, 3·2 +
        // 4·5 + 1 = 27.
        Assert.Equal(3 * 2 + 4 * 5 + 1, combination.Output);
        // A single constant and null are both refused for this two-input combination.
        Assert.False(combination.TrySetConstants(new[] { 1d }));
        Assert.False(combination.TrySetConstants(null));
        // The NaN input is left out of the validating sum and product, so both return x alone, 2.
        Assert.Equal(2, new AddMultiValidate(false, x, y).Output);
        Assert.Equal(2, new MultiplyMultiValidate(false, x, y).Output);
        Assert.Throws<ArgumentException>(() => new AddMulti(false));
        // A multi-input unit with no inputs, and a LinearCombination of one constant for one input
        // with the flag true, both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new LinearCombination(new[] { 1d }, true, x));
    }

    [Fact]
    public void FrequencyDomainIntegratorDividesTheSpectrumByTheAngularFrequencyOnceBothInputsArrived()
    {
        var frequencies = new DataSource<double[]>();
        var values = new DataSource<double[]>();
        // Nothing comes out until both frequencies and values have arrived; then each value is
        // divided by 2πf: 2π / (2π·1) = 1 and 8π / (2π·2) = 2.
        var integrator = new FrequencyDomainIntegrator(frequencies, values);
        var results = new List<double[]>();
        integrator.Values.Subscribe(results.Add);

        frequencies.AddData(new[] { 1d, 2d });
        Assert.Empty(results);

        values.AddData(new[] { 2 * Math.PI, 8 * Math.PI });
        var result = Assert.Single(results);
        Assert.Equal(1, result[0], 12);
        Assert.Equal(2, result[1], 12);
        Assert.Same(frequencies, integrator.Frequencies);
    }

    [Fact]
    public void MovingFftGivesTheSpectrumPeakOfASineOnceItsWindowIsFull()
    {
        const int windowSize = 64;
        const double sampleRate = 64;
        var input = new DataSource<double>();
        // Both size arguments are 64 at 64 samples per second, giving 1 Hz bins: the 8 Hz sine
        // peaks in bin 8 of the 32 returned, and only once 64 samples are in.
        var fft = new MovingFft(input, windowSize, windowSize, sampleRate);
        var spectra = new List<double[]>();
        fft.Values.Subscribe(spectra.Add);

        for (var i = 0; i < windowSize; i++)
        {
            Assert.Empty(spectra);
            input.AddData(Math.Sin(2 * Math.PI * 8 * i / sampleRate));
        }

        var spectrum = Assert.Single(spectra);
        Assert.Equal(windowSize / 2, spectrum.Length);
        Assert.Equal(8, Array.IndexOf(spectrum, spectrum.Max()));
        // The frequency reported for bin 8 is 8.5, half a bin above 8 Hz.
        Assert.Equal(8.5, fft.Frequencies.Output[8]);
    }

    [Fact]
    public void TimeIntegratorIntegratesTimestampedSamplesWithTheTrapezoidRule()
    {
        var input = new DataSource<double>();
        var integrator = new TimeIntegrator(input);

        for (var second = 0; second <= 2; second++)
        {
            // Samples 0, 2 and 4 one second apart: (0 + 2) / 2 + (2 + 4) / 2 = 4.
            input.AddData(2.0 * second, Start.AddSeconds(second).ToBinary());
        }

        Assert.Equal(4, integrator.Output, 9);
    }
}

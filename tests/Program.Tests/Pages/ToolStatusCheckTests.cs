/*
 * Tests of the tool check analysis on synthetic X and Y accelerations. Signal builds quiet noise
 * with decaying, ringing hits along a given angle. RecordAsync writes both series as a raw cut
 * file sampled at 1 kHz and reads it back. GetToolCheckAsync then finds the impulses, and
 * FFTAverage gives their spectrum. A final test checks that a graph point keeps a large time.
 * Dispose deletes the temporary folder.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.Common.Processing;

namespace Program.Tests.Pages;

public class ToolStatusCheckTests : IDisposable
{
    /// <summary>
    /// Samples per second, used for both the signal and the recorded sample period.
    /// </summary>
    private const double SampleRate = 1000;
    private readonly string folder = Directory.CreateTempSubdirectory("toolcheck").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // X and Y acceleration of a tool check: one second of quiet, then decaying hits every half second.
    private static (double[] X, double[] Y) Signal(double amplitude, double angleDegrees, int hits)
    {
        // One second of quiet, a second for each hit and 500 samples more: 3 hits give 4500
        // samples.
        var length = (int)SampleRate * (1 + hits) + 500;
        var x = new double[length];
        var y = new double[length];
        var angle = angleDegrees * Math.PI / 180;
        for (var i = 0; i < length; i++)
        {
            // Small alternating noise of ±0.1 on both axes, with different periods on X and Y.
            x[i] = 0.1 * (i % 2 == 0 ? 1 : -1);
            y[i] = 0.1 * (i % 3 == 0 ? 1 : -1);
        }
        for (var hit = 0; hit < hits; hit++)
        {
            // Hits start 100 samples after each half second: at 1100, 1600 and 2100 for three
            // hits.
            var start = (int)SampleRate + hit * 500 + 100;
            for (var n = 0; n < 100; n++)
            {
                // A cosine with a period of 25 samples, decaying with a time constant of 20
                // samples over 100 samples.
                var value = amplitude * Math.Exp(-n / 20.0) * Math.Cos(2 * Math.PI * n / 25.0);
                // The hit is projected onto the given angle, so both axes see the same hit in
                // proportion to cos and sin.
                x[start + n] += value * Math.Cos(angle);
                y[start + n] += value * Math.Sin(angle);
            }
        }
        return (x, y);
    }

    // Records both acceleration series the way the recorder writes a tool check cut file and loads it back.
    private async Task<BrameNiaDataModel> RecordAsync(double[] x, double[] y)
    {
        var sourceX = new DataSource<double>();
        var sourceY = new DataSource<double>();
        var dataModel = BrameNiaDataModel.CreateNew();
        DataSourceDescriptionBundle Bundle(DataSource<double> source, string dataTypeId)
        {
            var description = DataDescription.CreateNew();
            description.DataTypeId = Guid.Parse(dataTypeId);
            description.Classification = DataClassification.Raw;
            // One millisecond between samples at 1000 Hz.
            description.SamplePeriod = TimeSpan.FromSeconds(1 / SampleRate);
            return new DataSourceDescriptionBundle { Description = description, DataSource = new(() => new RecordingSource(source, description)) };
        }

        var recorder = new DataModelRecorder();
        await recorder.StartRecordAsync(folder, "toolcheck", dataModel,
            Bundle(sourceX, "609fcd1d-e694-420f-9c06-62b9af53533b"), Bundle(sourceY, "13046951-2b8f-4b37-b8be-398896878065"));
        for (var i = 0; i < x.Length; i++)
        {
            // Sample i is stamped at i ms, in ticks.
            var index = TimeSpan.FromSeconds(i / SampleRate).Ticks;
            sourceX.AddData(x[i], index);
            sourceY.AddData(y[i], index);
        }
        await recorder.StopRecordAsync(_ => Task.CompletedTask);
        return (await CutFileOperations.ReadAllFromFileAsync(Path.Combine(folder, "toolcheck.cut")))!;
    }

    [Fact]
    public async Task HitsInTheCheckedDirectionBecomeNormalizedImpulses()
    {
        // Hits along 315 degrees lie in the checked direction.
        var (x, y) = Signal(60, 315, 3);

        var measurement = await (await RecordAsync(x, y)).GetToolCheckAsync();

        Assert.NotNull(measurement);
        Assert.Equal(3, measurement.ImpulseList.Count);
        // Each impulse is cut as 300 samples.
        Assert.All(measurement.ImpulseList, impulse => Assert.Equal(300, impulse.Item1.Length));
    }

    [Fact]
    public async Task TheSpectrumOfTheHitsPeaksAtTheirRingingFrequency()
    {
        var (x, y) = Signal(60, 315, 3);

        var (frequencies, magnitudes, _) = (await (await RecordAsync(x, y)).GetToolCheckAsync())!.FFTAverage(false);

        // The hits ring at 40 Hz (a period of 25 samples at 1000 Hz)
        Assert.InRange(frequencies[Array.IndexOf(magnitudes, magnitudes.Max())], 37, 43);
    }

    [Fact]
    public async Task HitsOutsideTheAngleSpanAreNotCounted()
    {
        // The opposite direction, 135 degrees, lies outside the angle span, so no impulse is
        // found.
        var (x, y) = Signal(60, 135, 3);

        var measurement = await (await RecordAsync(x, y)).GetToolCheckAsync();

        Assert.Empty(measurement!.ImpulseList);
    }

    [Fact]
    public void AGraphPointAfterHalfAnHourKeepsItsTime() =>
        Assert.Equal(2_400_000_000L, new ResampledPoint(TimeSpan.FromMinutes(40), 1).Time);
}

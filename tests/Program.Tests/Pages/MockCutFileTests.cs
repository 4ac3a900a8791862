/*
 * Makes two noisy previews from one ground-truth model that holds one raw series and one point of
 * interest. Each preview's point of interest must refer to that preview's own series, while the
 * ground truth keeps its original series id.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Models;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MockCutFilePlayground.Services;

namespace Program.Tests.Pages;

public class MockCutFileTests
{
    [Fact]
    public async Task EachNoisyCopyMarksItsOwnSeriesAndLeavesTheGroundTruthAsItWas()
    {
        var groundTruth = BrameNiaDataModel.CreateNew();
        var raw = DataDescription.CreateNew();
        raw.Classification = DataClassification.Raw;
        groundTruth.DataDescriptions.Add(raw);
        groundTruth.PointsOfInterests.Add(new PointOfInterest { Name = "peak", DataSeriesId = raw.DataSeriesId });

        // Both previews use default NoiseParameters and the same ground truth, so any shared state
        // between calls would show in the checks.
        var first = await NoiseGenerationService.CreatePreviewWithNoiseAsync(groundTruth, new NoiseParameters());
        var second = await NoiseGenerationService.CreatePreviewWithNoiseAsync(groundTruth, new NoiseParameters());

        // The ground truth's point of interest still refers to the original raw series.
        Assert.Equal(raw.DataSeriesId, groundTruth.PointsOfInterests.Single().DataSeriesId);
        // Each preview holds a single description, and its point of interest follows that
        // description's series id.
        Assert.Equal(first.DataDescriptions.Single().DataSeriesId, first.PointsOfInterests.Single().DataSeriesId);
        Assert.Equal(second.DataDescriptions.Single().DataSeriesId, second.PointsOfInterests.Single().DataSeriesId);
        Assert.Equal("peak", second.PointsOfInterests.Single().Name);
    }
}

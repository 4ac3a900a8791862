namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>
/// Mean/Std reference series for a single DataTypeId, with timestamps normalized to the first InCut event.
/// </summary>
public record ReferenceDataResult
{
    public required string DataTypeId { get; init; }

    public required double[] Timestamps { get; init; }

    public required double[] MeanValues { get; init; }

    public required double[] StdValues { get; init; }

    public required double FirstInCutTimestamp { get; init; }
}

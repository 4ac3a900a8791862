/*
 * Holds samples as five arrays rather than a list of records, so index i across all arrays is one
 * sample.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

/// <summary>Parallel arrays of historical signal samples.</summary>
public sealed record HistoryBatch
{
    public required double[] Timestamps { get; init; }
    public required double[] Values { get; init; }
    /// <summary>
    /// The record does not check that the five arrays have equal lengths.
    /// </summary>
    public required double?[] RefMeans { get; init; }
    public required double?[] RefStds { get; init; }
    public required double?[] ZScores { get; init; }
}

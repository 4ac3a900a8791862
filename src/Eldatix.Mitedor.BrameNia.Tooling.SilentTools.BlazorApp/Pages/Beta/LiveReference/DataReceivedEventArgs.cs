/*
 * Event payload for one received sample, tagged with its data type identifier and timestamp.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public class DataReceivedEventArgs : EventArgs
{
    public required string DataTypeId { get; init; }
    public required double TimestampSeconds { get; init; }
    public required double Value { get; init; }
    /// <summary>
    /// The reference statistics and score are optional and stay null when not set.
    /// </summary>
    public double? RefMean { get; init; }
    public double? RefStd { get; init; }
    public double? ZScore { get; init; }
}

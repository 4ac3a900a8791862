namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Provides the index (usually a timestamp) of the latest value.
/// </summary>
public interface IIndexSource
{
    /// <summary>
    /// Gets the index of the latest value, or null when no value has been given yet.
    /// </summary>
    long? Index { get; }
}

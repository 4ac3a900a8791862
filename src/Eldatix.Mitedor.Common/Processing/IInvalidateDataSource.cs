namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A data source that can be invalidated from outside with an index.
/// </summary>
public interface IInvalidateDataSource
{
    /// <summary>
    /// Invalidates the output and notifies the subscribers.
    /// </summary>
    /// <param name="index">The index of the new value; the current time when null.</param>
    void Invalidate(long? index = null);
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A value that is computed when read after it has been invalidated.
/// </summary>
public interface ILazyValue
{
    /// <summary>
    /// Marks the value to be computed again on the next read.
    /// </summary>
    void Invalidate();
}

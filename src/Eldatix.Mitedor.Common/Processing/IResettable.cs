namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A processing unit with a state that can be reset.
/// </summary>
public interface IResettable
{
    /// <summary>
    /// Resets the state.
    /// </summary>
    void Reset();
}

using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Event arguments for indexed invalidation.
/// </summary>
public class IndexedInvalidateEventArgs : EventArgs
{
    /// <summary>
    /// The index number provided in the invalidate event hance its name.
    /// </summary>
    public long? Index { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="index">An index number for the new treatment. Would generally be an unsigned integer from input sources.</param>
    public IndexedInvalidateEventArgs(long? index)
    {
        Index = index;
    }
}

using System;
using System.ComponentModel;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Interface for providing basic control of invalidation functions.
/// </summary>
public interface IDataSource : IIndexSource, IDisposable
{
    /// <summary>
    /// Gets or sets description.
    /// </summary>
    string Description { get; set; }

    /// <summary>
    /// Notifies invalidation.
    /// </summary>
    event EventHandler<IndexedInvalidateEventArgs> Invalidated;

    /// <summary>
    /// Gets a value indicating whether <see cref="IIndexSource.Index"/> has a value.
    /// </summary>
    public bool IsDataAvailable => Index.HasValue;
}

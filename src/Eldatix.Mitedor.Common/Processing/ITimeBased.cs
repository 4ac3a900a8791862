using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A processing unit that works over a span of time.
/// </summary>
public interface ITimeBased
{
    /// <summary>
    /// Gets or sets the span of time.
    /// </summary>
    TimeSpan Time { get; set; }

    /// <summary>
    /// Gets the span of time actually covered.
    /// </summary>
    TimeSpan ActualTime { get; }

    /// <summary>
    /// Gets or sets whether <see cref="Time"/> decides the extent of the unit.
    /// </summary>
    bool IsTimeBased { get; set; }
}

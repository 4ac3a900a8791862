/*
 * Wraps a temperature data source with its position and an optional poll action. A null source is
 * rejected, and a pollable source without a poll action throws at construction.
 */
using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

/// <summary>
/// Contain a temperature data source as well as its position within the object
/// </summary>
public class TemperatureSensorSource(ISingleDataSource<double> source, TemperatureSensorPosition position, bool isPollable = false, Action? pollAction = default) : ISensorSourceWithDescription
{
    private readonly Action? PollAction = isPollable ? (pollAction ?? throw new ArgumentNullException(nameof(pollAction))) : null;

    public ISingleDataSource<double> Source { get; } = source ?? throw new ArgumentNullException(nameof(source));

    public TemperatureSensorPosition Position { get; } = position;

    public bool IsPollable { get; } = isPollable;

    /// <summary>
    /// Explicit implementation, so Description is reached only through the interface; its text is
    /// Position's ToString result.
    /// </summary>
    string ISensorSourceWithDescription.Description => Position.ToString();

    /// <summary>
    /// PollAction is null for non-pollable instances, so this call then throws.
    /// </summary>
    public void Poll() => PollAction!();
}

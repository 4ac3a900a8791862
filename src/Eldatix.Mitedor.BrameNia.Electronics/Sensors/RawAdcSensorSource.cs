/*
 * Wraps a data source with a text description and an optional poll action. A null source is
 * rejected, and a pollable source without a poll action throws at construction.
 */
using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors;

/// <summary>
/// Contain a data source as well as if it is polls
/// </summary>
public class RawAdcSensorSource(ISingleDataSource<double> source, string description, bool isPollable = false, Action? pollAction = default) : ISensorSourceWithDescription
{
    private readonly Action? PollAction = isPollable ? (pollAction ?? throw new ArgumentNullException(nameof(pollAction))) : null;

    public ISingleDataSource<double> Source { get; } = source ?? throw new ArgumentNullException(nameof(source));

    public string Description { get; } = description;

    public bool IsPollable { get; } = isPollable;

    /// <summary>
    /// Only pollable instances hold an action; on others PollAction is null and this call throws.
    /// </summary>
    public void Poll() => PollAction!();
}

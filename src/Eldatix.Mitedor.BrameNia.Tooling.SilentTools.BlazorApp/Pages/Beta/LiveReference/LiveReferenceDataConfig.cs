/*
 * Binds a data type id to an observable stream of (time, value) samples, both fixed at creation.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;

public class LiveReferenceDataConfig
{
    public required string DataTypeId { get; init; }
    public required IObservable<(long time, double value)> DataStream { get; init; }
}

/*
 * Pairs a value with an index, an integer priority, a timeout and a minimum display time.
 */
using System;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;

internal class PriorityValue<T> : LongIndexedValue<T>
{
    /// <summary>
    /// Index and value go to the base constructor; the three remaining settings stay writable after
    /// construction.
    /// </summary>
    public PriorityValue(long index, T value, int priority, TimeSpan timeout, TimeSpan minimumDisplayTime) : base(index, value)
    {
        Priority = priority;
        Timeout = timeout;
        MinimumDisplayTime = minimumDisplayTime;
    }

    public int Priority { get; set; }
    public TimeSpan Timeout { get; set; }
    public TimeSpan MinimumDisplayTime { get; set; }
}

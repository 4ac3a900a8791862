using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Performs a distinct operation, but also allows a pass through value every period.
/// </summary>
public class DistinctOrTimer<T> : GenericSingleProcessingUnit<T, T>
{
    private bool isFirstInvalidated;
    private TimeSpan _period;
    private bool returnOutput;
    private bool _includeLastSuppressed;
    private long lastIndex;

    /// <summary>
    /// Performs a distinct operation, but also allows a pass through value every period.
    /// </summary>
    /// <param name="input">The data source to get inputs from.</param>
    /// <param name="period">The minimum period between pass-through values.</param>
    /// <param name="includeLastSuppressed">Pass through the last suppressed value will also be passed through.
    /// Useful if the output is mainly zero or another constant value and the last value registered before the pass-through should be propagated.
    /// For example, if only pass-throughs are allowed every minute, and the last value before the minute pass through is actually a relevant peak, the output will experience a spike every minute.
    /// Setting includeLastSuppressed to true will mean that the last peak will still be registered, whereas the pass-through value is just the carrier.
    /// Defaults to true.
    /// </param>
    public DistinctOrTimer(ISingleDataSource<T> input, TimeSpan period, bool includeLastSuppressed = true)
        : base(input)
    {
        _period = period;
        _includeLastSuppressed = includeLastSuppressed;
    }

    protected override T Process()
    {
        if (!returnOutput)
        {
            return InputValue;
        }
        return Output;
    }

    #region Events

    protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        var timePassed = false;

        // Not the first registered value
        if (Index.HasValue)
        {
            if (args.Index.HasValue) // It has to have a value otherwise this will throw an exception below
            {
                var inputTime = DateTime.FromBinary(args.Index.Value);
                var outputTime = DateTime.FromBinary(Index.Value);
                timePassed = inputTime - outputTime > _period;
            }
        }

        if (!Equals(InputValue, Output))
        {
            if (returnOutput)
            {
                base.Invalidate(lastIndex);
            }

            returnOutput = false;
            base.Input_Invalidated(sender, args);
        }
        else if (!isFirstInvalidated | timePassed)
        {
            returnOutput = timePassed;
            base.Input_Invalidated(sender, args);
        }
        else if (_includeLastSuppressed)
        {
            returnOutput = true;
        }

        lastIndex = Input.Index.Value;
        isFirstInvalidated = true;
    }

    #endregion
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Passes the value of its input on only when it differs from the last value passed on.
/// </summary>
public class Distinct<T> : GenericSingleProcessingUnit<T, T>
{
    private bool _hasValue;
    private T _lastValue;

    public Distinct(ISingleDataSource<T> input) : base(input) { }

    protected override T Process()
    {
        return _lastValue;
    }

    protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        var value = InputValue;
        if (!_hasValue || !Equals(value, _lastValue))
        {
            _hasValue = true;
            _lastValue = value;
            base.Input_Invalidated(sender, args);
        }
    }
}

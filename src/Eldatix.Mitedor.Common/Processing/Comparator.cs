namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// True when input A is greater than input B. Once true, it turns false only when A falls below B less the hysteresis;
/// once false, it turns true only when A rises above B plus the hysteresis.
/// </summary>
public class Comparator : GenericDualInputSingleOutput<double, double, bool>
{
    private readonly double _hysteresis;
    private bool _state;

    public Comparator(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, double hysteresis, bool waitForBoth = true)
        : base(inputA, inputB, waitForBoth)
    {
        _hysteresis = hysteresis;
    }

    protected override bool Process()
    {
        var threshold = _state ? InputB.Output - _hysteresis : InputB.Output + _hysteresis;
        _state = InputA.Output > threshold;
        return _state;
    }
}

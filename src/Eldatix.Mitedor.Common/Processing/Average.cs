using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// The average of the values of an array, from a given index to its end.
/// </summary>
public class Average : GenericSingleProcessingUnit<double[], double>
{
    private readonly int _indexFrom;

    public Average(ISingleDataSource<double[]> input, int indexFrom = 0) : base(input)
    {
        _indexFrom = indexFrom;
    }

    protected override double Process()
    {
        var input = InputValue;
        var length = (input?.Length ?? 0) - _indexFrom;
        return length > 0 ? Calculations.Average(input, _indexFrom, length) : 0d;
    }
}

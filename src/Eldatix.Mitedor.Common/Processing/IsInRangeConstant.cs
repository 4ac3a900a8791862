namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Checks if the input is within the range set by the minimum and maximum leves.
/// </summary>
public class IsInRangeConstant : GenericSingleProcessingUnit<double, bool>
{
    public double Minimum { get; set; }
    public double Maximum { get; set; }

    public IsInRangeConstant(ISingleDataSource<double> input, double minimum, double maximum) : base(input)
    {
        this.Minimum = minimum;
        this.Maximum = maximum;
    }

    #region Process

    protected override bool Process()
    {
        var val = InputValue;
        return (val >= Minimum && val <= Maximum);
    }

    #endregion
}

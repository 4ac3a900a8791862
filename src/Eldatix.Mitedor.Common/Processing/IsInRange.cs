/*
 * Outputs true when the input value lies between the minimum and maximum source values, checked
 * each time the lazy output calls Process.
 */
namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Checks if the input is within the range set by the minimum and maximum inputs.
/// </summary>
public class IsInRange : MultiInputSingleOutputProcessingUnit<bool>
{
    public ISingleDataSource<double> Input => Inputs[0] as ISingleDataSource<double>;
    public ISingleDataSource<double> Minimum => Inputs[1] as ISingleDataSource<double>;
    public ISingleDataSource<double> Maximum => Inputs[2] as ISingleDataSource<double>;

    public IsInRange(ISingleDataSource<double> input, ISingleDataSource<double> minimum, ISingleDataSource<double> maximum, bool waitForAll = false) : base(waitForAll)
    {
        AddInput(input);
        AddInput(minimum);
        AddInput(maximum);
    }

    #region Init

    protected override void Init(params object[] initParameters)
    {
        InputTypes = new[] { typeof(double), typeof(double), typeof(double) };
        OutputTypes = new[] { typeof(bool) };
        AddOutput(new LazyDataSource<bool>(Process));
    }

    #endregion

    #region Process

    protected bool Process()
    {
        var value = Input.Output;
        // Both bounds are inclusive and their order is not checked, so a minimum above the maximum
        // makes the result false for every input.
        return value >= Minimum.Output && value <= Maximum.Output;
    }

    #endregion
}

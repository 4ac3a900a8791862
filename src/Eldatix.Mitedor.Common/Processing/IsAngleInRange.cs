/*
 * Reports whether an angle lies on the arc from a minimum to a maximum angle, treating the circle
 * as wrapping at 360 degrees. Process reads the three source values and passes them to the static
 * InRange, which normalizes each with Normalize before comparing.
 */
namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Checks if the angle is within the range specified.
/// Each angle is normalized between 0 and 360 degrees.
/// </summary>
public class IsAngleInRange : MultiInputSingleOutputProcessingUnit<bool>
{
    public ISingleDataSource<double> Input => Inputs[0] as ISingleDataSource<double>;
    public ISingleDataSource<double> Minimum => Inputs[1] as ISingleDataSource<double>;
    public ISingleDataSource<double> Maximum => Inputs[2] as ISingleDataSource<double>;

    public IsAngleInRange(ISingleDataSource<double> input,ISingleDataSource<double> minimum, ISingleDataSource<double> maximum, bool waitForAll = false) : base(waitForAll)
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
        return InRange(Minimum.Output, Maximum.Output, value);
    }

    #endregion

    public static double Normalize(double left, double right, double x)
    {
        double width = right - left;
        // C# % keeps the dividend's sign, so a negative angle leaves a negative remainder that the
        // next check shifts up: Normalize(0, 360, -30) gives -30, then 330.
        double x_modulo = x % width;

        if (x_modulo < left)
            return x_modulo + width;
        else if (x_modulo >= right)
            return x_modulo - width;
        else
            return x_modulo;
    }

    public static bool InRange(double start, double end, double x)
    {
        start = Normalize(0, 360, start);
        end = Normalize(0, 360, end);
        x = Normalize(0, 360, x);

        // When start exceeds end the arc crosses zero, so x is in range unless strictly between
        // end and start: with 350 and 10, x = 5 is true and x = 180 is false.
        if (start <= end)
            return start <= x && x <= end;
        else
            return !(end < x && x < start);
    }
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Outputs the first element of the input array.
/// </summary>
public class First<T> : GenericSingleProcessingUnit<T[], T>
{
    public First(ISingleDataSource<T[]> input) : base(input) { }

    protected override T Process()
    {
        var arr = InputValue;
        if (arr != null && arr.Length > 0)
        {
            return arr[0];
        }
        return default;
    }
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Gets the last element of an array of arbitrary type.
/// </summary>
public class Last<T> : GenericSingleProcessingUnit<T[], T>
{
    public Last(ISingleDataSource<T[]> input) : base(input) { }

    #region Process

    protected override T Process()
    {
        var arr = InputValue;
        if (arr != null && arr.Length > 0)
        {
            return arr[^1];
        }
        return default;
    }

    #endregion
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Passes the value of its input on. The input can be set, or changed, after creation.
/// </summary>
public class PassThrough<T> : GenericSingleProcessingUnit<T, T>
{
    /// <summary>
    /// Creates a pass-through without input; its output is the default value until <see cref="GenericSingleProcessingUnit{TInput,TOutput}.Input"/> is set.
    /// </summary>
    public PassThrough() : base(null) { }

    public PassThrough(ISingleDataSource<T> input) : base(input) { }

    protected override T Process()
    {
        return _input != null ? InputValue : default;
    }
}

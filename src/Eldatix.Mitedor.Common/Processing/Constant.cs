namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A data source with a constant value. Processing units waiting for all inputs do not wait for it.
/// </summary>
public class Constant<T> : DataSource<T>, IConstant
{
    public Constant(T value) : base(value) { }
}

using System;


namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A Datasource that is always invalid.
/// Use this when a process is supposed to be triggered on the subscriber side.
/// </summary>
public class LazyDataSource<TOutput> : DataSource<TOutput>, ILazyValue
{
    private readonly LazyValue<TOutput> _output;

    public LazyDataSource()
    {
        _output = new LazyValue<TOutput>();
    }

    /// <summary>
    /// An instance of a lazy data source.
    /// </summary>
    /// <param name="initFunction">The function that should be performed when invalidated.</param>
    public LazyDataSource(Func<TOutput> initFunction)
    {
        _output = new LazyValue<TOutput>(initFunction);
    }

    public override TOutput Output => _output.Value;
    public Func<TOutput> InitFunction
    {
        get => _output.InitFunction;
        set => _output.InitFunction = value;
    }

    public override void Invalidate(long? index = null)
    {
        _output.Invalidate();
        base.Invalidate(index);
    }

    #region ILazyValue explicit implementation

    void ILazyValue.Invalidate()
    {
        Invalidate();
    }

    #endregion
}

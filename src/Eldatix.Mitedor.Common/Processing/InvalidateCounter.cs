using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Counter for invalidated frames.
/// Inputs is used for invalidation, therefore it is possible to use this for monitoring inputs as well.
/// </summary>
public class InvalidateCounter : SingleOutputProcessingUnit<double>
{
    private double _counter = 0;
    protected IDataSource _input;

    private readonly DataSource<double> _invalidateCounter = new();

    public IDataSource Input
    {
        get => _input;
        set
        {
            if (_input != null)
            {
                _input.Invalidated -= Input_Invalidated;
            }
            if (value != null)
            {
                _input = value;
                _input.Invalidated += Input_Invalidated;
            }
            else
            {
                _input = null;
            }
        }
    }

    public override double Output => _invalidateCounter.Output;

    /// <summary>
    /// An instance of the invalidation counter class.
    /// </summary>
    /// <param name="input">The input to get invalidations from, and count them.</param>
    public InvalidateCounter(IDataSource input) : base()
    {
        Input = input;
    }

    #region Events

    protected void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        Index = args.Index;
        _invalidateCounter.AddData(++_counter);
        Invalidate(Index);
    }

    public override void Dispose()
    {
        Input = null;
        _invalidateCounter.Dispose();
        base.Dispose();
    }

    #endregion


    protected override long? GetIndexFromInput() => Input.Index;
}

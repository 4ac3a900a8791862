using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Generic deriviation of SingleProcessingUnit.
/// Takes an Observable with TInput  somewhere in the chain
/// </summary>
/// <typeparam name="TInput">The type of the input.</typeparam>
/// <typeparam name="TOutput">The type of the output.</typeparam>
public abstract class GenericSingleProcessingUnit<TInput, TOutput> : SingleOutputProcessingUnit<TOutput>, ISingleProcessingUnit<TInput, TOutput>
{
    protected ISingleDataSource<TInput> _input;
    protected LazyValue<TOutput> _output;

    /// <summary>
    /// Operation that is performed when an update is found from the input source.
    /// </summary>
    /// <returns>The value of the operation.</returns>
    protected abstract TOutput Process();

    public ISingleDataSource Input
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
                _input = (ISingleDataSource<TInput>)value;
                _input.Invalidated += Input_Invalidated;
                Index = Input.Index;
            }
            else
            {
                _input = null;
            }
        }
    }

    public TInput InputValue => _input.Output;

    public override TOutput Output
    {
        get
        {
            if (_output == null)
            {
                return default;
            }

            return _output.Value;
        }
    }

    public Type InputType => typeof(TInput);

    protected GenericSingleProcessingUnit(ISingleDataSource<TInput> input) : base()
    {
        _output = new LazyValue<TOutput>(Process);
        Input = input;
    }

    #region Events

    protected virtual void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        Invalidate(args.Index);
    }

    public override void Invalidate(long? index = null)
    {
        _output?.Invalidate();
        base.Invalidate(index);
    }

    #endregion

    public override void Dispose()
    {
        base.Dispose();
        if (_input != null)
        {
            _input.Invalidated -= Input_Invalidated;
        }
        _output?.Dispose();
        _output = null;
    }

    protected override long? GetIndexFromInput()
    {
        return Input.Index;
    }
}

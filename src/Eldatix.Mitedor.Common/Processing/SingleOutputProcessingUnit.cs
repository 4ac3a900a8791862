using System;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Base of the processing units with a single output: holds the index, raises <see cref="Invalidated"/> and notifies the observers.
/// </summary>
/// <typeparam name="TOutput">The type of the output.</typeparam>
public abstract class SingleOutputProcessingUnit<TOutput> : ISingleOutputProcessingUnit<TOutput>
{
    private Subject<TOutput> _outputObservable;
    private Subject<LongIndexedValue<TOutput>> _outputIndexedObservable;

    /// <inheritdoc />
    public abstract TOutput Output { get; }

    /// <inheritdoc />
    public Type OutputType => typeof(TOutput);

    /// <inheritdoc />
    public long? Index { get; protected set; }

    /// <inheritdoc />
    public string Description { get; set; }

    /// <inheritdoc />
    public event EventHandler<IndexedInvalidateEventArgs> Invalidated;

    /// <summary>
    /// Gets the index of the latest input value.
    /// </summary>
    protected abstract long? GetIndexFromInput();

    /// <inheritdoc />
    public virtual void Invalidate(long? index = null)
    {
        Index = index ?? DateTime.UtcNow.ToBinary();
        Invalidated?.Invoke(this, new IndexedInvalidateEventArgs(Index));
        if (_outputObservable != null || _outputIndexedObservable != null)
        {
            var output = Output;
            _outputObservable?.OnNext(output);
            _outputIndexedObservable?.OnNext(new LongIndexedValue<TOutput>(Index.Value, output));
        }
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<TOutput> observer)
    {
        return (_outputObservable ??= new Subject<TOutput>()).Subscribe(observer);
    }

    /// <inheritdoc />
    public IObservable<LongIndexedValue<TOutput>> WithIndex()
    {
        return _outputIndexedObservable ??= new Subject<LongIndexedValue<TOutput>>();
    }

    /// <inheritdoc />
    public virtual void Dispose()
    {
        _outputObservable?.OnCompleted();
        _outputObservable?.Dispose();
        _outputIndexedObservable?.OnCompleted();
        _outputIndexedObservable?.Dispose();
    }
}

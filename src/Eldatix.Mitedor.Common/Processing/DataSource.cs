using System;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A data source that holds the latest value pushed into it and notifies the processing units and observers that follow it.
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public class DataSource<T> : ISingleDataSource<T>, IInvalidateDataSource, IAddData<T>
{
    private Subject<T> _outputObservable;
    private Subject<LongIndexedValue<T>> _outputIndexedObservable;
    private IDisposable _disposable;

    /// <summary>
    /// Creates a data source with the default value and no index.
    /// </summary>
    public DataSource()
    {
    }

    /// <summary>
    /// Creates a data source with an initial value and no index.
    /// </summary>
    public DataSource(T initialValue)
    {
        Output = initialValue;
    }

    /// <inheritdoc />
    public virtual T Output { get; protected set; }

    /// <inheritdoc />
    public Type OutputType => typeof(T);

    /// <inheritdoc />
    public long? Index { get; protected set; }

    /// <inheritdoc />
    public string Description { get; set; }

    /// <inheritdoc />
    public event EventHandler<IndexedInvalidateEventArgs> Invalidated;

    /// <summary>
    /// Sets the value and invalidates with the current time as index.
    /// </summary>
    public void AddData(T data) => AddData(data, null, true);

    /// <summary>
    /// Sets the value; invalidates with the current time as index when <paramref name="isSignalSample"/> is true.
    /// </summary>
    public void AddData(T data, bool isSignalSample) => AddData(data, null, isSignalSample);

    /// <summary>
    /// Sets the value and its index; invalidates only when <paramref name="isSignalSample"/> is true.
    /// </summary>
    /// <param name="data">The new value.</param>
    /// <param name="index">The index of the value (usually a timestamp); the current time when null.</param>
    /// <param name="isSignalSample">Whether the value is a new sample that the followers are told of.</param>
    public void AddData(T data, long? index, bool isSignalSample = true)
    {
        Output = data;
        if (isSignalSample)
        {
            Invalidate(index);
        }
        else if (index.HasValue)
        {
            Index = index;
        }
    }

    /// <inheritdoc />
    public virtual void Invalidate(long? index = null)
    {
        Index = index ?? DateTime.UtcNow.ToBinary();
        Invalidated?.Invoke(this, new IndexedInvalidateEventArgs(Index));
        if (_outputObservable != null || _outputIndexedObservable != null)
        {
            var output = Output;
            _outputObservable?.OnNext(output);
            _outputIndexedObservable?.OnNext(new LongIndexedValue<T>(Index.Value, output));
        }
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        return (_outputObservable ??= new Subject<T>()).Subscribe(observer);
    }

    /// <inheritdoc />
    public IObservable<LongIndexedValue<T>> WithIndex()
    {
        return _outputIndexedObservable ??= new Subject<LongIndexedValue<T>>();
    }

    /// <summary>
    /// Sets an observable whose values are added to this data source; the subscription to the previous one ends.
    /// </summary>
    public IObservable<T> Source
    {
        set
        {
            _disposable?.Dispose();
            SetDisposable(value?.Subscribe(AddData));
        }
    }

    /// <summary>
    /// Sets a resource that is disposed together with this data source, such as the subscription that feeds it.
    /// </summary>
    public void SetDisposable(IDisposable disposable)
    {
        _disposable = disposable;
    }

    /// <inheritdoc />
    public virtual void Dispose()
    {
        _disposable?.Dispose();
        _disposable = null;
        _outputObservable?.OnCompleted();
        _outputObservable?.Dispose();
        _outputIndexedObservable?.OnCompleted();
        _outputIndexedObservable?.Dispose();
    }
}

using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A data source with a single output of the type <see cref="OutputType"/>.
/// </summary>
public interface ISingleDataSource : IDataSource
{
    /// <summary>
    /// Gets the type of the output.
    /// </summary>
    Type OutputType { get; }
}

/// <summary>
/// A data source with a single output value. Observers are notified of each new value.
/// </summary>
/// <typeparam name="T">The type of the output.</typeparam>
public interface ISingleDataSource<T> : ISingleDataSource, IObservable<T>
{
    /// <summary>
    /// Gets the current output value.
    /// </summary>
    T Output { get; }

    /// <summary>
    /// Gets an observable of the output values together with their index.
    /// </summary>
    IObservable<LongIndexedValue<T>> WithIndex();
}

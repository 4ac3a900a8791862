using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A processing unit with a single input.
/// </summary>
public interface ISingleInputProcessingUnit
{
    /// <summary>
    /// Gets the input.
    /// </summary>
    ISingleDataSource Input { get; }

    /// <summary>
    /// Gets the type of the input.
    /// </summary>
    Type InputType { get; }
}

/// <summary>
/// A processing unit with a single input of the type <typeparamref name="TInput"/>.
/// </summary>
public interface ISingleInputProcessingUnit<TInput> : ISingleInputProcessingUnit
{
    /// <summary>
    /// Gets the current value of the input.
    /// </summary>
    TInput InputValue { get; }
}

/// <summary>
/// A processing unit with a single output.
/// </summary>
public interface ISingleOutputProcessingUnit : ISingleDataSource
{
    /// <summary>
    /// Invalidates the output and notifies the subscribers.
    /// </summary>
    /// <param name="index">The index of the new value; the current time when null.</param>
    void Invalidate(long? index = null);
}

/// <summary>
/// A processing unit with a single output of the type <typeparamref name="TOutput"/>.
/// </summary>
public interface ISingleOutputProcessingUnit<TOutput> : ISingleOutputProcessingUnit, ISingleDataSource<TOutput>
{
}

/// <summary>
/// A processing unit with a single input and a single output.
/// </summary>
public interface ISingleProcessingUnit : ISingleInputProcessingUnit, ISingleOutputProcessingUnit
{
}

/// <summary>
/// A processing unit with a single input of the type <typeparamref name="TInput"/> and a single output of the type <typeparamref name="TOutput"/>.
/// </summary>
public interface ISingleProcessingUnit<TInput, TOutput> : ISingleProcessingUnit, ISingleInputProcessingUnit<TInput>, ISingleOutputProcessingUnit<TOutput>
{
}

/// <summary>
/// A processing unit with several inputs and outputs.
/// </summary>
public interface IMultiProcessingUnit : IDataSource
{
    /// <summary>
    /// Gets the outputs.
    /// </summary>
    ISingleDataSource[] Outputs { get; }
}

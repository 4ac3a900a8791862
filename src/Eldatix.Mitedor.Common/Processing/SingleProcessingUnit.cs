using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A processing unit with one input and one output, computed by <see cref="ProcessFunction"/>.
/// </summary>
public class SingleProcessingUnit<TInput, TOutput> : GenericSingleProcessingUnit<TInput, TOutput>
{
    /// <summary>
    /// Gets or sets the function that computes the output from the input value.
    /// </summary>
    public Func<TInput, TOutput> ProcessFunction { get; set; } = _ => default!;

    public SingleProcessingUnit(ISingleDataSource<TInput> input) : base(input) { }

    public SingleProcessingUnit(ISingleDataSource<TInput> input, Func<TInput, TOutput> processFunction) : base(input)
    {
        ProcessFunction = processFunction;
    }

    protected override TOutput Process()
    {
        return ProcessFunction(InputValue);
    }
}

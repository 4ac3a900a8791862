using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Splits an array input into one output per element: output i gives element i of the latest input value.
/// </summary>
/// <typeparam name="TInput">The type of the input, a list of <typeparamref name="TOutput"/>.</typeparam>
/// <typeparam name="TOutput">The type of an element.</typeparam>
public class Split<TInput, TOutput> : MultiProcessingUnit where TInput : IList<TOutput>
{
    /// <summary>
    /// Creates the split; its outputs start with the elements of the input's latest value and its index.
    /// </summary>
    /// <param name="input">The array input.</param>
    /// <param name="sizeOfInput">The number of elements, and of outputs.</param>
    public Split(ISingleDataSource<TInput> input, int sizeOfInput) : base(true, sizeOfInput)
    {
        AddInput(input);
        foreach (IInvalidateDataSource output in Outputs)
        {
            output.Invalidate(input.Index);
        }
    }

    protected override void Init(params object[] initParameters)
    {
        var size = (int)initParameters[0];
        InputTypes = new[] { typeof(TInput) };
        OutputTypes = Enumerable.Repeat(typeof(TOutput), size).ToArray();
        for (var i = 0; i < size; i++)
        {
            var elementIndex = i;
            AddOutput(new LazyDataSource<TOutput>(() => GetElement(elementIndex)));
        }
    }

    private TOutput GetElement(int elementIndex)
    {
        var input = ((ISingleDataSource<TInput>)Inputs[0]).Output;
        return input != null && elementIndex < input.Count ? input[elementIndex] : default;
    }
}

using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A processing unit with two inputs and a single output. Uses the process function for processing
/// </summary>
public class DualInputSingleOutput<TInputA, TInputB, TOutput> : GenericDualInputSingleOutput<TInputA, TInputB, TOutput>
{
    public Func<TInputA, TInputB, TOutput> ProcessFunction { get; set; } = (a, b) => default!;

    public DualInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, bool waitForBoth = true) : base(inputA, inputB, waitForBoth) { }

    public DualInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, Func<TInputA, TInputB, TOutput> processFunction, bool waitForBoth = true) : base(inputA, inputB, waitForBoth)
    {
        ProcessFunction = processFunction;
    }

    protected override TOutput Process()
    {
        return ProcessFunction(InputA.Output, InputB.Output);
    }
}

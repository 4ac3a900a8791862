using System;

namespace Eldatix.Mitedor.Common.Processing
{
    /// <summary>
    /// Sets up a pipeline that takes three inputs, performs a calculation and outputs the value. <br />
    /// Also handles if one input gets invalidated more than once in a row.
    /// </summary>
    /// <typeparam name="TInputA">The type of the first input.</typeparam>
    /// <typeparam name="TInputB">The type of the second input.</typeparam>
    /// <typeparam name="TInputC">The type of the third input.</typeparam>
    /// <typeparam name="TOutput">The type of the output.</typeparam>
    public class TripleInputSingleOutput<TInputA, TInputB, TInputC, TOutput> : GenericTripleInputSingleOutput<TInputA, TInputB, TInputC, TOutput>
    {
        /// <summary> The used process function </summary>
        public Func<TInputA, TInputB, TInputC, TOutput> ProcessFunction { get; set; } = (a, b, c) => default;

        /// <summary> Creates a new instance of <see cref="TripleInputSingleOutput{TInputA,TInputB,TInputC,TOutput}"/> </summary>
        /// <param name="inputA">The first input.</param>
        /// <param name="inputB">The second input.</param>
        /// <param name="inputC">The third input.</param>
        /// <param name="waitForall">If true, the process call will be delayed until all inputs have been invalidated after the first one.</param>
        public TripleInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, ISingleDataSource<TInputC> inputC, bool waitForall = true) : base(inputA, inputB, inputC, waitForall)
        {
        }

        /// <summary> Creates a new instance of <see cref="TripleInputSingleOutput{TInputA,TInputB,TInputC,TOutput}"/> with a <paramref name="processFunction"/> and then subscribing and processing on those three inputs. </summary>
        public TripleInputSingleOutput(ISingleDataSource<TInputA> inputA, ISingleDataSource<TInputB> inputB, ISingleDataSource<TInputC> inputC, Func<TInputA, TInputB, TInputC, TOutput> processFunction, bool waitForAll = true) : base(inputA, inputB, inputC, waitForAll)
        {
            ProcessFunction = processFunction;
        }

        /// <inheritdoc/>
        protected override TOutput Process() => ProcessFunction.Invoke(InputA.Output, InputB.Output, InputC.Output);
    }
}

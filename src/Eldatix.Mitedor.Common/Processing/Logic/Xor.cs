using System;

namespace Eldatix.Mitedor.Common.Processing.Logic
{
    /// <summary>
    /// Sets up and connects two inputs for LogicalXor.
    /// </summary>
    public class Xor : GenericDualInputSingleOutput<bool, bool, bool>
    {
        /// <summary>
        /// Sets up the pipeline for LogicalXor between two inputs.
        /// </summary>
        /// <param name="inputA">The first boolean input.</param>
        /// <param name="inputB">The second boolean input.</param>
        /// <param name="waitForBoth"></param>
        public Xor(ISingleDataSource<Boolean> inputA, ISingleDataSource<Boolean> inputB, Boolean waitForBoth = false) : base(inputA, inputB, waitForBoth)
        { }

        /// <inheritdoc />
        protected override bool Process()
        {
            return InputA.Output ^ InputB.Output;
        }
    }
}

using System;

namespace Eldatix.Mitedor.Common.Processing.Logic
{
    /// <summary>
    /// Sets up and connects two inputs for LogicalAnd.
    /// </summary>
    public class And : GenericDualInputSingleOutput<bool, bool, bool>
    {
        /// <summary>
        /// Sets up the pipeline for LogicalAnd between two inputs.
        /// </summary>
        /// <param name="inputA">The first boolean input.</param>
        /// <param name="inputB">The second boolean input.</param>
        /// <param name="waitForBoth"></param>
        public And(ISingleDataSource<Boolean> inputA, ISingleDataSource<Boolean> inputB, Boolean waitForBoth = false) : base(inputA, inputB, waitForBoth) 
        {
        }

        /// <inheritdoc />
        protected override bool Process()
        {
            return InputA.Output && InputB.Output;
        }
    }
}

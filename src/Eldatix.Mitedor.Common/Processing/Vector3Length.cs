using System;

namespace Eldatix.Mitedor.Common.Processing
{
    using Math = System.Math;

    /// <summary>
    /// Calculates the length of a 3D-vector.
    /// </summary>
    public class Vector3Length : MultiInputSingleOutputProcessingUnit<double>
    {
        /// <summary>
        /// The input referring to x of the 3d vector.
        /// </summary>
        public ISingleDataSource<double> InputA => (ISingleDataSource<double>) Inputs[0];

        /// <summary>
        /// The input referring to y of the 3d vector.
        /// </summary>
        public ISingleDataSource<double> InputB => (ISingleDataSource<double>) Inputs[1];

        /// <summary>
        /// The input referring to z of the 3d vector.
        /// </summary>
        public ISingleDataSource<double> InputC => (ISingleDataSource<double>) Inputs[2];

        /// <inheritdoc/>
        protected override void Init(params object[] initParameters)
        {
            InputTypes = new[] { typeof(double), typeof(double), typeof(double) };

            OutputTypes = new Type[] { typeof(double) };
            AddOutput(new LazyDataSource<double>(Process));
        }

        /// <summary>
        /// Creates a new instance of the <see cref="Vector3Length"/> class and setups the inputs.
        /// </summary>
        /// <param name="inputA">The x component input.</param>
        /// <param name="inputB">The y component input.</param>
        /// <param name="inputC">The z component input.</param>
        /// <param name="waitForAll">Whether to wait for all inputs before running Process().</param>
        public Vector3Length(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, ISingleDataSource<double> inputC, bool waitForAll = false) : base(waitForAll)
        {
            AddInput(inputA);
            AddInput(inputB);
            AddInput(inputC);
        }

        /// <summary>
        /// Computes the length.
        /// </summary>
        /// <returns></returns>
        protected double Process()
        {
            return Math.Sqrt(Math.Pow(InputA.Output,2) + Math.Pow(InputB.Output, 2) + Math.Pow(InputC.Output, 2));
        }
    }
}

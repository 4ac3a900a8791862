using System;

namespace Eldatix.Mitedor.Common.Processing
{
    using Math = System.Math;

    /// <summary>
    /// Computes the length of a 2D-vector by using the input as the resulting vectors x and y components.
    /// </summary>
    public class Vector2Length: GenericDualInputSingleOutput<Double, Double, Double>
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Vector2Length"/> class with the inputa parameters as the vecotrs x and y components.
        /// </summary>
        /// <param name="inputA">The vector's x component.</param>
        /// <param name="inputB">The vector's y component.</param>
        /// <param name="waitForBoth">Wait for both arguments to be invalidated before calling process.</param>
        public Vector2Length(ISingleDataSource<double> inputA, ISingleDataSource<double> inputB, bool waitForBoth = false) : base(inputA, inputB, waitForBoth)
        {
        }

        /// <inheritdoc />
        protected override double Process()
        {
            return Math.Sqrt(Math.Pow(InputA.Output, 2) + Math.Pow(InputB.Output, 2));
        }
    }
}

/*
 * Applies a logarithm to a single double input, either natural or to a base fixed at construction,
 * through a delegate chosen once.
 */
using System;

namespace Eldatix.Mitedor.Common.Processing
{
    public class Logarithm : GenericSingleProcessingUnit<double, double>
    {
        private readonly Func<double, double> _logarithmFunction;

        public Logarithm(ISingleDataSource<double> input) : base(input)
        {
            _logarithmFunction = (inputValue) => System.Math.Log(inputValue);
        }

        public Logarithm(ISingleDataSource<double> input, double logarithmBase) : base(input)
        {
            _logarithmFunction = (inputValue) => System.Math.Log(inputValue, logarithmBase);
        }

        /// <summary>
        /// Following System.Math.Log, zero yields negative infinity and a negative input yields
        /// NaN.
        /// </summary>
        protected override double Process()
        {
            return _logarithmFunction(InputValue);
        }
    }
}

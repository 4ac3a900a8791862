using System;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Extends multiply multi, including a validation process that strips possible NaNs from the value arguments of the process method.
    /// </summary>
    public class MultiplyMultiValidate : MultiplyMulti
    {
        /// <summary>
        /// Sets up the pipeline for multiplying many double inputs.
        /// </summary>
        /// <param name="inputs">The double inputs to multiply.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public MultiplyMultiValidate(bool waitForAll = false, params ISingleDataSource<double>[] inputs) : base(waitForAll, inputs)
        { }

        /// <inheritdoc/>
        protected override double Process()
        {
            var value = 1.0;

            foreach (var inputUnit in _inputUnits)
            {
                var output = inputUnit.Output;
                value *= double.IsNaN(output) ? 1 : output;
            }
            return value;
        }
    }
}

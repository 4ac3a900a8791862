using System;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Extends add multi, including a validation process that strips possible NaNs from the value arguments of the process method.
    /// </summary>
    public class AddMultiValidate : AddMulti
    {
        /// <summary>
        /// Sets up the pipeline for adding many double inputs.
        /// </summary>
        /// <param name="inputs">The double inputs to add.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public AddMultiValidate(bool waitForAll = false, params ISingleDataSource<double>[] inputs) : base(waitForAll, inputs)
        { }

        /// <inheritdoc/>
        protected override double Process()
        {
            var value = 0d;

            foreach (var inputUnit in _inputUnits)
            {
                var output = inputUnit.Output;
                value += double.IsNaN(output) ? 0 : output;
            }
            return value;
        }
    }
}

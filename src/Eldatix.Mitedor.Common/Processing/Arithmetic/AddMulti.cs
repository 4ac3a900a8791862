using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    /// <summary>
    /// Connects a number of inputs and adds all of them together to the output.
    /// </summary>
    public class AddMulti : MultiInputSingleOutputProcessingUnit<double, double>
    {
        /// <summary>
        /// Sets up the pipeline for adding many double inputs.
        /// </summary>
        /// <param name="inputs">The double inputs to add.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public AddMulti(bool waitForAll = false, params ISingleDataSource<double>[] inputs) : base(waitForAll)
        {
            if (inputs == null || inputs.Length == 0)
            {
                throw new ArgumentException($"{nameof(inputs)} length cannot be zero.");
            }

            InputTypes = new Type[inputs.Length];
            InputTypes.Populate(typeof(double));

            _inputUnits = new List<ISingleDataSource<double>>(inputs.Length);

            foreach (var input in inputs)
            {
                AddInput(input);
            }
        }

        /// <inheritdoc/>
        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new[] { typeof(double) };
            AddOutput(new LazyDataSource<double>(Process));
        }

        /// <summary>
        /// Adds all <see cref="MultiInputSingleOutputProcessingUnit{TInput,TOutput}._inputUnits"/> inputs together 
        /// </summary>
        /// <returns></returns>
        protected virtual double Process()
        {
            var value = 0d;

            foreach (var inputUnit in _inputUnits)
            {
                value += inputUnit.Output;
            }
            return value;
        }
    }
}

using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing.Logic
{
    /// <summary>
    /// Sets up and connects many inputs for logical Or (||).
    /// </summary>
    public class OrMulti : MultiInputSingleOutputProcessingUnit<Boolean, Boolean>
    {
        /// <summary>
        /// Sets up the pipeline for LogicalOr between many inputs.
        /// </summary>
        /// <param name="inputs">The boolean inputs.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public OrMulti(Boolean waitForAll = false, params ISingleDataSource<bool>[] inputs) : base(waitForAll)
        {
            if (inputs == null || inputs.Length == 0)
            {
                throw new ArgumentException($"{nameof(inputs)} length cannot be zero.");
            }

            InputTypes = new Type[inputs.Length];
            InputTypes.Populate(typeof(bool));

            _inputUnits = new List<ISingleDataSource<Boolean>>(inputs.Length);

            foreach (var input in inputs)
            {
                AddInput(input);
            }
        }

        /// <inheritdoc/>
        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new[] { typeof(bool) };
            AddOutput(new LazyDataSource<bool>(Process));
        }

        /// <summary>
        /// Returns true if some input source, <see cref="MultiInputSingleOutputProcessingUnit{TInput,TOutput}._inputUnits"/>, are true.
        /// </summary>
        /// <returns></returns>
        protected bool Process()
        {
            foreach (ISingleDataSource<bool> input in _inputUnits)
            {
                if (input.Output)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing.Logic
{
    /// <summary>
    /// Sets up and connects many inputs for logical And (&amp;&amp;).
    /// </summary>
    public class AndMulti : MultiInputSingleOutputProcessingUnit<Boolean, Boolean>
    {
        /// <summary>
        /// Sets up the pipeline for LogicalAnd between many inputs.
        /// </summary>
        /// <param name="inputs">The boolean inputs.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public AndMulti(Boolean waitForAll = false, params ISingleDataSource<bool>[] inputs) : base(waitForAll)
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

        /// <inheritdoc/>
        protected override void AddInput(ISingleDataSource inputProcessingUnit)
        {
            base.AddInput(inputProcessingUnit);
            _inputUnits.Add((ISingleDataSource<bool>)inputProcessingUnit);
        }

        /// <summary>
        /// Returns true if all input sources, <see cref="MultiInputSingleOutputProcessingUnit{TInput,TOutput}._inputUnits"/>, are true.
        /// </summary>
        /// <returns></returns>
        protected bool Process()
        {
            foreach (ISingleDataSource<bool> input in _inputUnits)
            {
                if (!input.Output)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

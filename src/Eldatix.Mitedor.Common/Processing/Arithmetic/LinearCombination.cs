using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Extensions;
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Processing.Arithmetic
{
    using Math = System.Math;

    /// <summary>
    /// Sets up and connects _n_ inputs for a linear combination, where _n_ = number of inputs in the processing unit.
    /// </summary>
    public class LinearCombination : MultiInputSingleOutputProcessingUnit<double, double>
    {
        private double[] _constants;

        /// <summary>
        /// Sets up the pipeline for calculating  __c_1*i_1 + c_2*i_2 + ... + c_n*i_n + c_(n+1)_ where _c_ are constants and _i_ the given inputs.
        /// Where _c1_ to _cn_ are the given constants and _i1_ to _in_ are the given inputs, and _c(n+1)_ is a constant offset. 
        /// </summary>
        /// <param name="constants">The double constants in one array.</param>
        /// <param name="inputs">The double inputs in one array.</param>
        /// <param name="waitForAll"></param>
        /// <exception cref="ArgumentException"></exception>
        public LinearCombination(double[] constants, bool waitForAll = true, params ISingleDataSource<double>[] inputs) : base(waitForAll)
        {
            if (inputs == null || inputs.Length == 0)
            {
                throw new ArgumentException($"{nameof(inputs)} length cannot be zero.");
            }

            if (constants.Length != inputs.Length + 1)
            {
                throw new ArgumentException($"{nameof(constants)} length must be equal to {nameof(inputs)} length + 1.");
            }

            InputTypes = new Type[inputs.Length];
            InputTypes.Populate(typeof(double));

            _inputUnits = new List<ISingleDataSource<double>>(inputs.Length);

            foreach (var input in inputs)
            {
                AddInput(input);
            }

            if (!TrySetConstants(constants))
            {
                throw new ArgumentException("Could not apply given constants.");
            }
        }

        /// <summary>
        /// Gives the opportunity to set the constants after creation. Constants needs to exist before the method call.
        /// </summary>
        /// <param name="constants"></param>
        /// <returns>True if <paramref name="constants"/> contains new constant values and match the length of existing constants. Else false.</returns>
        public bool TrySetConstants(double[] constants)
        {
            if (constants == null)
            {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, $"Failed to set new constants for linear combination as constants are null.");
                }
                return false;
            }

            if (constants.Length != Inputs.Length + 1)
            {
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose, $"Failed to set new constants for linear combination as length is invalid.");
                }
                return false;
            }
            _constants = constants;
            return true;
        }

        /// <inheritdoc/>
        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new[] { typeof(double) };
            AddOutput(new LazyDataSource<double>(Process));
        }

        /// <summary>
        /// Calcualtes the linear combination.
        /// </summary>
        /// <returns></returns>
        protected double Process()
        {
            double value = 0;
            int i = 0;

            for (; i < _inputUnits.Count; i++)
            {
                value += _inputUnits[i].Output * _constants[i];
            }
            value += _constants[i];
            
            return value;
        }

        /// <summary>
        /// Finds the input index for the most significant input in the linear combination, ie: the one with the largest constant.
        /// Can be used to i.e. retrieve a timestamp from the correct input, rather than from all the inputs. 
        /// </summary>
        /// <returns>The input index of the most significant input.</returns>
        public int GetMostSignificantInputIndex()
        {
            var mostSignificantInputIndex = 0;
            var mostSignificantConstant = Math.Abs(_constants[0]); ;
            for (int i = 1; i < Inputs.Length; i++)
            {
                var tempConstant = Math.Abs(_constants[i]);
                if (tempConstant > mostSignificantConstant)
                {
                    mostSignificantInputIndex = i;
                    mostSignificantConstant = tempConstant;
                }
            }

            return mostSignificantInputIndex;
        }
    }
}

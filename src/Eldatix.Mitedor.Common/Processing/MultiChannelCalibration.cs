/*
 * Builds one LinearCombination output per input channel, each combining all the inputs. The
 * constants come from a flat calibration array with numberOfChannels + 1 values per output, and
 * slice i belongs to output i. The constructor checks its arguments and registers the inputs
 * before SetupOutputs runs, because SetupOutputs reads _inputUnits. TrySetCalibration later
 * replaces each output's constants in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.Common.Processing
{
    /// <summary>
    /// A processing unit handling calibration of n input channels.
    /// Expects a linear calibration and keeps knowledge of how from channel i can output channel o.
    /// </summary>
    public class MultiChannelCalibration : MultiProcessingUnit
    {
        private readonly List<ISingleDataSource<double>> _inputUnits;

        public MultiChannelCalibration(double[] calibration, params ISingleDataSource<double>[] inputs) : base(true)
        {
            var numberOfChannels = inputs?.Length ?? 0;
            if (inputs == null || numberOfChannels == 0)
                throw new ArgumentException($"{nameof(inputs)} cannot be empty.");

            // Each output needs n + 1 constants, so n channels need n * (n + 1) values; for
            // example, 2 channels need 6.
            if (calibration == null || calibration.Length != numberOfChannels * (numberOfChannels + 1))
                throw new ArgumentException($"{nameof(calibration)} does not contain a valid calibration for the given set of inputs.");

            InputTypes = new Type[numberOfChannels];
            InputTypes.Populate(typeof(double));
            OutputTypes = new Type[numberOfChannels];
            OutputTypes.Populate(typeof(double));
            _inputUnits = new List<ISingleDataSource<double>>(inputs.Length);
            foreach (var input in inputs)
            {
                AddInput(input);
                // The list keeps the typed sources that SetupOutputs and TrySetCalibration use to
                // count channels and build outputs.
                _inputUnits.Add(input);
            }

            SetupOutputs(calibration);
        }

        public bool TrySetCalibration(double[] calibration)
        {
            var numberOfChannels = _inputUnits.Count;

            if (calibration.Length != numberOfChannels * (numberOfChannels + 1))
                return false;

            // Returns false at the first output that fails, and any outputs before it keep the
            // constants they were just given.
            for (int i = 0; i < numberOfChannels; i++)
            {
                // Output i gets the slice starting at (n + 1) * i with length n + 1; with 2
                // channels, output 1 gets elements 3 to 5.
                if (!(Outputs[i] is LinearCombination output) || !output.TrySetConstants(calibration.SubArray((numberOfChannels + 1) * i, numberOfChannels + 1)))
                    return false;
            }

            return true;
        }

        private void SetupOutputs(double[] initialCalibration)
        {
            var numberOfChannels = _inputUnits.Count;
            var inputUnitsArray = _inputUnits.ToArray();

            for (int i = 0; i < numberOfChannels; i++)
            {
                var output = new LinearCombination(
                    initialCalibration.SubArray((numberOfChannels + 1) * i, numberOfChannels + 1), true,
                    inputUnitsArray);
                AddOutput(output);
            }
        }

        protected override void Init(params object[] initParameters)
        {
        }
    }
}

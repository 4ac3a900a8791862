using System.Collections.Generic;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    /// <summary>
    /// Keeps the bins of a spectrum between a low and a high frequency. The zeroer sets the other bins to zero
    /// (the spectrum keeps its length); without it they are cut away.
    /// </summary>
    public class BandPass : MultiProcessingUnit, IFrequencyDomainDataSource
    {
        private bool isZeroer;

        public double FrequencyLow { get; set; }

        public double FrequencyHigh { get; set; }

        public ISingleDataSource<double[]> Frequencies => Outputs[0] as ISingleDataSource<double[]>;

        public ISingleDataSource<double[]> Values => Outputs[1] as ISingleDataSource<double[]>;

        public BandPass(IFrequencyDomainDataSource input, double frequencyLow, double frequencyHigh, bool zeroer = true)
            : base(true, zeroer)
        {
            FrequencyLow = frequencyLow;
            FrequencyHigh = frequencyHigh;
            AddInput(input.Frequencies);
            AddInput(input.Values);
            // The frequencies change only with the window; each new spectrum comes with the values.
            SetSubscribeOnInput(0, false);
        }

        protected override void Init(params object[] initParameters)
        {
            isZeroer = (bool)initParameters[0];
            InputTypes = new[] { typeof(double[]), typeof(double[]) };
            OutputTypes = new[] { typeof(double[]), typeof(double[]) };
            AddOutput(new LazyDataSource<double[]>(() => Filter(0)));
            AddOutput(new LazyDataSource<double[]>(() => Filter(1)));
        }

        private double[] Filter(int inputIndex)
        {
            var frequencies = (Inputs[0] as ISingleDataSource<double[]>).Output;
            var values = (Inputs[inputIndex] as ISingleDataSource<double[]>).Output;
            if (frequencies == null || values == null)
            {
                return new double[0];
            }

            var output = new List<double>(values.Length);
            for (var i = 0; i < values.Length && i < frequencies.Length; i++)
            {
                var isInBand = frequencies[i] >= FrequencyLow && frequencies[i] <= FrequencyHigh;
                if (isInBand || isZeroer)
                {
                    output.Add(isInBand || inputIndex == 0 ? values[i] : 0);
                }
            }
            return output.ToArray();
        }
    }
}

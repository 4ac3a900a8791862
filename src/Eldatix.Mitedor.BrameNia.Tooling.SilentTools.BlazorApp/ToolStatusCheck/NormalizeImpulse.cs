/*
 * Aligns and tapers an already-captured hit array each time upstream delivers one. It scales the
 * array by its peak magnitude and shifts it so the interpolated trigger crossing falls on sample
 * PreHitSampleCount. It then multiplies the result by a raised-cosine window built from that count
 * and the array length. Unlike ImpulseDetector, it applies no amplitude limits and no empty-array
 * check.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;
using Eldatix.Mitedor.Common.Processing;
using System.Linq;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck
{
    public class NormalizeImpulse : GenericSingleProcessingUnit<double[], double[]>
    {
        public double TriggerLevel { get; set; }
        public double SampleRate { get; set; }
        /// <summary>
        /// Must be less than the input length, since times[PreHitSampleCount] is read once a
        /// crossing is found.
        /// </summary>
        public int PreHitSampleCount { get; set; }

        public NormalizeImpulse(ISingleDataSource<double[]> input, double triggerLevel, double sampleRate, int preHitSampleCount) : base(input)
        {
            TriggerLevel = triggerLevel;
            SampleRate = sampleRate;
            PreHitSampleCount = preHitSampleCount;
        }

        protected override double[] Process()
        {
            int totalSampleCount = InputValue.Length;
            return SignalProcessingFunctionsDT.TwoArrayMultiply(NormalizeHit(InputValue), SignalProcessingFunctionsDT.WindowRaisedCosine(0, PreHitSampleCount, totalSampleCount - PreHitSampleCount, totalSampleCount, totalSampleCount));
        }

        private double[] NormalizeHit(double[] input)
        {
            double[] times = SignalProcessingFunctionsDT.BuildLinearArray(0, input.Length, 1 / this.SampleRate);

            double[] absInput = input.Select(Math.Abs).ToArray();

            // Max throws InvalidOperationException on an empty input.
            double maxValue = absInput.Max();

            double[] hitNorm = SignalProcessingFunctionsDT.ArrayDivideByConstant(input, maxValue);

            absInput = SignalProcessingFunctionsDT.ArrayDivideByConstant(absInput, maxValue);

            int triggerIndex = 1;
            while ((triggerIndex < absInput.Length) && (absInput[triggerIndex] < TriggerLevel / maxValue))
            {
                triggerIndex = triggerIndex + 1;
            }
            // If no sample after the first reaches the level, the hit is returned scaled but not
            // shifted.
            if (triggerIndex >= absInput.Length)
            {
                return hitNorm;
            }
            double timeAtHit = times[triggerIndex] - ((times[triggerIndex] - times[triggerIndex - 1]) * (Math.Abs(absInput[triggerIndex] - TriggerLevel / maxValue) / (absInput[triggerIndex] - absInput[triggerIndex - 1])));

            double[] timesNorm = SignalProcessingFunctionsDT.ArrayAddConstant(times, -timeAtHit + times[PreHitSampleCount]);

            return SignalProcessingFunctionsDT.ResampleArray(hitNorm, timesNorm, times);
        }
    }
}

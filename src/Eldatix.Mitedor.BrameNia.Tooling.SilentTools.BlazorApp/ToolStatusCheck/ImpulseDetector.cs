/*
 * Detects single impulses in a stream of samples, taking one sample per Invalidate. The first
 * samples fill noHitBuffer to set a baseline average. Later samples have that baseline subtracted
 * and go to preHitBuffer until one reaches TriggerLevel, after which they go to postHitBuffer.
 * When postHitBuffer is full, the next call joins both buffers, checks the peak against the
 * amplitude limits, and aligns and tapers the hit; only on success does it store the hit and
 * notify downstream. Process just returns the last stored hit.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck
{
    public class ImpulseDetector : GenericSingleProcessingUnit<double, double[]>, ISampleRateDependent, IResettable
    {
        double sampleRate = 0;
        /// <summary>
        /// Buffer sizes are floor(rate × duration): 10000 Hz with 5 ms pre-hit and 20 ms post-hit
        /// gives 50 and 200 samples, and noHitBuffer shares the pre-hit size. Changing the rate
        /// clears all buffers.
        /// </summary>
        public double SampleRate { get => sampleRate; set
            {
                sampleRate = value;
                int preHitSampleCount = (int)Math.Floor(SampleRate * PreHitSampleTime.TotalSeconds);
                int postHitSampleCount = (int)Math.Floor(SampleRate * PostHitSampleTime.TotalSeconds);

                noHitBuffer.Size = preHitSampleCount;
                preHitBuffer.Size = preHitSampleCount;
                postHitBuffer.Size = postHitSampleCount;
                Reset();
            }
        }

        public TimeSpan PreHitSampleTime { get; }

        public TimeSpan PostHitSampleTime { get; }

        public double TriggerLevel { get; set; }

        public double MinimumAmplitude { get; set; }

        public double MaximumAmplitude { get; set; }

        readonly FixedSizeList<double> noHitBuffer = new FixedSizeList<double>(1);

        readonly FixedSizeList<double> preHitBuffer = new FixedSizeList<double>(1);

        readonly FixedSizeList<double> postHitBuffer = new FixedSizeList<double>(1);

        bool isHit = false;

        double[] lastResult = Array.Empty<double>();

        double? noHitAverage = null;

        public ImpulseDetector(ISingleDataSource<double> input, double triggerLevel, double sampleRate, double minimumAmplitude, double maximumAmplitude, TimeSpan preHitSampleTime, TimeSpan postHitSampleTime) : base(input)
        {
            PreHitSampleTime = preHitSampleTime;
            PostHitSampleTime = postHitSampleTime;
            TriggerLevel = triggerLevel;
            // Must follow the two time assignments, since the SampleRate setter reads them to size
            // the buffers.
            SampleRate = sampleRate;
            MinimumAmplitude = minimumAmplitude;
            MaximumAmplitude = maximumAmplitude;
        }

        /// <summary>
        /// Leaves isHit, lastResult and noHitAverage as they are, so the baseline computed first
        /// stays in use after the buffers refill.
        /// </summary>
        public void Reset()
        {
            noHitBuffer.Clear();
            preHitBuffer.Clear();
            postHitBuffer.Clear();
        }

        public override void Invalidate(long? index = null)
        {
            double[] hit;
            // Downstream is notified only when a complete hit was accepted; every other sample is
            // absorbed here.
            if (TryFindImpulse(InputValue, out hit))
            {
                this.lastResult = hit;
                base.Invalidate(index);
            };
        }

        protected override double[] Process()
        {
            return lastResult;
        }

        private bool TryFindImpulse(double input, out double[] hit)
        {
            bool found = false;
            hit = Array.Empty<double>();

            if (postHitBuffer.IsFull == false)
            {
                if (noHitBuffer.IsFull == false)
                {
                    noHitBuffer.Add(input);
                }
                else
                {
                    // Computed once, from the first full noHitBuffer.
                    noHitAverage ??= noHitBuffer.ToArray().Average();
                    double conditionedNewInput = input - noHitAverage.Value;

                    // Signed comparison, so only upward excursions above the baseline trigger;
                    // isHit stays set until the hit is emitted.
                    if (conditionedNewInput >= TriggerLevel)
                    {
                        isHit = true;
                    }

                    if (isHit)
                    {
                        postHitBuffer.Add(conditionedNewInput);
                    }
                    else
                    {
                        preHitBuffer.Add(conditionedNewInput);
                    }
                }
            }
            else
            {
                // The sample passed in on this call is not stored anywhere.
                double[] normalizingArray = preHitBuffer.Concat(postHitBuffer).ToArray();

                int preHitCount = preHitBuffer.Count;
                int totalCount = preHitCount + postHitBuffer.Count;

                if (TryNormalizeHit(normalizingArray, out double[] normalizedHit))
                {
                    hit = SignalProcessingFunctionsDT.TwoArrayMultiply(normalizedHit, SignalProcessingFunctionsDT.WindowRaisedCosine(0, preHitCount, totalCount - preHitCount, totalCount, totalCount));
                    found = true;
                }

                // Cleared whether or not the hit was accepted. noHitBuffer stays full, so capture
                // restarts directly with the next sample.
                preHitBuffer.Clear();
                postHitBuffer.Clear();

                isHit = false;
            }

            return found;
        }

        private bool TryNormalizeHit(double[] input, out double[] normalizedHit)
        {
            if (input.Length == 0)
            {
                normalizedHit = Array.Empty<double>();
                return false;
            }

            double[] times = SignalProcessingFunctionsDT.BuildLinearArray(0, input.Length, 1 / this.SampleRate);

            double[] absInput = input.Select(Math.Abs).ToArray();

            double maxValue = absInput.Max();

            // Rejects hits whose peak magnitude lies outside [MinimumAmplitude, MaximumAmplitude].
            if (maxValue < MinimumAmplitude || maxValue > MaximumAmplitude)
            {
                normalizedHit = Array.Empty<double>();
                return false;
            }

            double[] hitNorm = SignalProcessingFunctionsDT.ArrayDivideByConstant(input, maxValue);

            absInput = SignalProcessingFunctionsDT.ArrayDivideByConstant(absInput, maxValue);

            // Starts at 1 so that triggerIndex - 1 is a valid index. The loop finds the first
            // sample whose scaled magnitude reaches the trigger level, which is scaled the same
            // way.
            int triggerIndex = 1;
            while ((triggerIndex < absInput.Length) && (absInput[triggerIndex] < TriggerLevel / maxValue))
            {
                triggerIndex = triggerIndex + 1;
            }
            if (triggerIndex >= absInput.Length)
            {
                normalizedHit = hitNorm;
                return true;
            }
            // Linear interpolation of the crossing time. Example at 1000 Hz with scaled level 0.5:
            // samples 0.2 then 0.8 at index 5 give 0.005 - 0.001 × 0.3/0.6 = 0.0045 s.
            double timeAtHit = times[triggerIndex] - ((times[triggerIndex] - times[triggerIndex - 1]) * (Math.Abs(absInput[triggerIndex] - TriggerLevel / maxValue) / (absInput[triggerIndex] - absInput[triggerIndex - 1])));

            // Shifts the time axis so the crossing falls at the time of sample preHitBuffer.Count;
            // resampling onto the original grid then puts every hit's trigger at that index. With
            // 50 pre-hit samples, the crossing above moves to 0.05 s.
            double[] timesNorm = SignalProcessingFunctionsDT.ArrayAddConstant(times, -timeAtHit + times[preHitBuffer.Count]);

            normalizedHit = SignalProcessingFunctionsDT.ResampleArray(hitNorm, timesNorm, times);

            return true;
        }
    }
}

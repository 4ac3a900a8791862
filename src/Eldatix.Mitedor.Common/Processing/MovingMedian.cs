/*
 * Computes the median of a sliding window over a double stream by chaining a buffer unit and a
 * Median unit in a pipeline. The window is either a sample count or a time span at a sample rate.
 * Two constructors build a CollectBuffer instead and forward their invalidation-pacing arguments
 * unchanged. Time, ActualTime and IsTimeBased forward to the first pipeline unit cast to
 * Buffer<double>, so the buffer must stay first.
 */
using System;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing
{
    public class MovingMedian : SingleProcessingPipeline<double, double>, ITimeBased, ISampleRateDependent
    {
        public MovingMedian(ISingleDataSource<double> input, int numberOfSamples)
        {
            var buffer = new Buffer<double>(input, numberOfSamples);
            AddProcessingUnit(buffer);
            // Median keeps its defaults of IndexFrom 0 and Count -1, so each result covers every
            // sample in the buffer.
            AddProcessingUnit(new Median(buffer));
        }

        public MovingMedian(ISingleDataSource<double> input, TimeSpan time, double sampleRate)
        {
            var buffer = new Buffer<double>(input, time, sampleRate);
            AddProcessingUnit(buffer);
            AddProcessingUnit(new Median(buffer));
        }

        public MovingMedian(ISingleDataSource<double> input, int numberOfSamples, int samplesBeforeInvalidate,
            bool isInvalidateOnlyWhenFull = false, bool isInvalidateUntilSamplesReached = false)
        {
            var buffer = new CollectBuffer<double>(input, numberOfSamples, samplesBeforeInvalidate,
                isInvalidateOnlyWhenFull, isInvalidateUntilSamplesReached);
            AddProcessingUnit(buffer);
            AddProcessingUnit(new Median(buffer));
        }

        public MovingMedian(ISingleDataSource<double> input, TimeSpan time, double sampleRate,
            TimeSpan timeBeforeInvalidate, bool isInvalidateOnlyWhenFull = false,
            bool isInvalidateUntilSamplesReached = false) : base()
        {
            var buffer = new CollectBuffer<double>(input, time, sampleRate, timeBeforeInvalidate,
                isInvalidateOnlyWhenFull, isInvalidateUntilSamplesReached);
            AddProcessingUnit(buffer);
            AddProcessingUnit(new Median(buffer));
        }

        public TimeSpan Time
        {
            get => ((Buffer<double>)First).Time;
            set => ((Buffer<double>)First).Time = value;
        }

        public TimeSpan ActualTime => ((Buffer<double>)First).ActualTime;

        public bool IsTimeBased
        {
            get => ((Buffer<double>)First).IsTimeBased;
            set => ((Buffer<double>)First).IsTimeBased = value;
        }

        /// <summary>
        /// The type test makes this a no-op when the first unit isn't a Buffer&lt;double&gt;.
        /// </summary>
        public void Empty()
        {
            if (ProcessingUnits.FirstOrDefault() is Buffer<double> buffer)
            {
                buffer.Empty();
            }
        }
    }
}

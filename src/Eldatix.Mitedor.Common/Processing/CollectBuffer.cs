using System;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A buffer that invalidates once every <see cref="SamplesBeforeInvalidate"/> samples instead of on each sample.
/// </summary>
/// <typeparam name="T">The type of a sample.</typeparam>
public class CollectBuffer<T> : Buffer<T>
{
    private readonly bool _isInvalidateOnlyWhenFull;
    private readonly bool _isInvalidateUntilSamplesReached;
    private int _samplesSinceInvalidate;

    /// <summary>
    /// Creates a buffer that collects <paramref name="size"/> new samples between invalidations.
    /// </summary>
    public CollectBuffer(ISingleDataSource<T> input, int size) : this(input, size, size)
    {
    }

    /// <summary>
    /// Creates a buffer of a number of samples.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="size">The number of samples kept.</param>
    /// <param name="samplesBeforeInvalidate">The number of new samples between invalidations.</param>
    /// <param name="isInvalidateOnlyWhenFull">Whether no invalidation is made before the buffer is full.</param>
    /// <param name="isInvalidateUntilSamplesReached">Whether it invalidates on each sample until the buffer is full.</param>
    public CollectBuffer(ISingleDataSource<T> input, int size, int samplesBeforeInvalidate, bool isInvalidateOnlyWhenFull = false, bool isInvalidateUntilSamplesReached = false)
        : base(input, size)
    {
        SamplesBeforeInvalidate = samplesBeforeInvalidate;
        _isInvalidateOnlyWhenFull = isInvalidateOnlyWhenFull;
        _isInvalidateUntilSamplesReached = isInvalidateUntilSamplesReached;
    }

    /// <summary>
    /// Creates a buffer of the samples of a span of time.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="time">The span of time kept.</param>
    /// <param name="sampleRate">The sample rate of the input, in samples per second.</param>
    /// <param name="timeBeforeInvalidate">The time of the new samples between invalidations.</param>
    /// <param name="isInvalidateOnlyWhenFull">Whether no invalidation is made before the buffer is full.</param>
    /// <param name="isInvalidateUntilSamplesReached">Whether it invalidates on each sample until the buffer is full.</param>
    public CollectBuffer(ISingleDataSource<T> input, TimeSpan time, double sampleRate, TimeSpan timeBeforeInvalidate, bool isInvalidateOnlyWhenFull = false, bool isInvalidateUntilSamplesReached = false)
        : base(input, time, sampleRate)
    {
        SamplesBeforeInvalidate = SampleRateSamplesConverter.GetNumberOfSamples(timeBeforeInvalidate, sampleRate);
        _isInvalidateOnlyWhenFull = isInvalidateOnlyWhenFull;
        _isInvalidateUntilSamplesReached = isInvalidateUntilSamplesReached;
    }

    /// <summary>
    /// Gets or sets the number of new samples between invalidations.
    /// </summary>
    public int SamplesBeforeInvalidate { get; set; }

    /// <summary>
    /// Gets whether the buffer holds <see cref="Buffer{T}.Size"/> samples.
    /// </summary>
    public bool IsFull => _buffer.IsFull;

    protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        _buffer?.Add(InputValue);
        _samplesSinceInvalidate++;
        if (_isInvalidateOnlyWhenFull && !IsFull)
        {
            return;
        }

        if (_samplesSinceInvalidate >= SamplesBeforeInvalidate || (_isInvalidateUntilSamplesReached && !IsFull))
        {
            _samplesSinceInvalidate = 0;
            Invalidate(args.Index);
        }
    }
}

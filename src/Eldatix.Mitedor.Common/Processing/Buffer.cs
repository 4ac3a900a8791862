using System;
using Eldatix.Mitedor.Common.Collections;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Keeps the latest samples of its input, a given number or those of a given time, and gives them as an array, oldest first.
/// It invalidates on each sample.
/// </summary>
/// <typeparam name="T">The type of a sample.</typeparam>
public class Buffer<T> : GenericSingleProcessingUnit<T, T[]>, ITimeBased, ISampleRateDependent
{
    /// <summary>
    /// The samples.
    /// </summary>
    protected FixedSizeList<T> _buffer = new(1);

    private TimeSpan _time;
    private double _sampleRate;
    private bool _isTimeBased;

    /// <summary>
    /// Creates a buffer of a number of samples.
    /// </summary>
    public Buffer(ISingleDataSource<T> input, int size) : base(input)
    {
        Size = size;
    }

    /// <summary>
    /// Creates a buffer of the samples of a span of time.
    /// </summary>
    public Buffer(ISingleDataSource<T> input, TimeSpan time, double sampleRate) : base(input)
    {
        _sampleRate = sampleRate;
        _isTimeBased = true;
        Time = time;
    }

    /// <summary>
    /// Gets or sets the number of samples kept.
    /// </summary>
    public int Size
    {
        get => _buffer.Size;
        set => _buffer.Size = value;
    }

    /// <summary>
    /// Gets or sets the sample rate of the input, in samples per second.
    /// </summary>
    public double SampleRate
    {
        get => _sampleRate;
        set
        {
            _sampleRate = value;
            Time = _time;
        }
    }

    /// <inheritdoc />
    public TimeSpan Time
    {
        get => _time;
        set
        {
            _time = value;
            if (IsTimeBased)
            {
                Size = SampleRateSamplesConverter.GetNumberOfSamples(value, SampleRate);
            }
        }
    }

    /// <inheritdoc />
    public TimeSpan ActualTime => SampleRate > 0 ? SampleRateSamplesConverter.GetTimeSpan(_buffer.Count, SampleRate) : TimeSpan.Zero;

    /// <inheritdoc />
    public bool IsTimeBased
    {
        get => _isTimeBased;
        set
        {
            _isTimeBased = value;
            Time = _time;
        }
    }

    /// <summary>
    /// Removes all samples.
    /// </summary>
    public void Empty()
    {
        _buffer.Clear();
    }

    protected override T[] Process()
    {
        return _buffer.ToArray();
    }

    protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
    {
        _buffer?.Add(InputValue);
        base.Input_Invalidated(sender, args);
    }

    public override void Dispose()
    {
        base.Dispose();
        _buffer.Dispose();
    }
}

using System;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A buffer which collects samples for a given amount of time, but when triggered records a given amount of trailing data.
/// </summary>
/// <typeparam name="T"></typeparam>
public class TriggerBuffer<T> : Buffer<T>
{
    private int numberOfSamples = 0;

    /// <summary>
    /// The number of samples to record after the trigger.
    /// </summary>
    public int PostTriggerSampleCount
    {
        get => postTriggerSampleCount;
        set
        {
            var newPostTriggerSampleCount = value;
            if (newPostTriggerSampleCount > Size)
            {
                newPostTriggerSampleCount = Size;
            }

            postTriggerSampleCount = newPostTriggerSampleCount;

            if (IsTimeBased)
            {
                postTriggerSampleTime = SampleRateSamplesConverter.GetTimeSpan(newPostTriggerSampleCount, SampleRate);
            }
        }
    }

    /// <summary>
    /// The time to record after the trigger.
    /// </summary>
    public TimeSpan PostTriggerSampleTime
    {
        get => postTriggerSampleTime;
        set
        {
            var newPostTriggerSampleTime = value;
            if (newPostTriggerSampleTime > Time)
            {
                newPostTriggerSampleTime = Time;
            }

            postTriggerSampleTime = newPostTriggerSampleTime;
            postTriggerSampleCount = SampleRateSamplesConverter.GetNumberOfSamples(newPostTriggerSampleTime, SampleRate);
        }
    }

    private int postTriggerSampleCount;
    private TimeSpan postTriggerSampleTime;

    /// <summary>
    /// True when the buffer is receiving post trigger data.
    /// </summary>
    public bool IsTriggered { get; private set; }

    /// <summary>
    /// Creates a new instance of a trigger buffer with a given buffer size and number of recorded samples after the buffer is triggered.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="size"></param>
    /// <param name="postTriggerSampleCount"></param>
    public TriggerBuffer(ISingleDataSource<T> input, int size, int postTriggerSampleCount) : base(input, size)
    {
        PostTriggerSampleCount = postTriggerSampleCount;
    }

    /// <summary>
    /// Create a new instance of a trigger buffer with a given buffer time span and number of recorded samples after the buffer is triggered.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="time"></param>
    /// <param name="sampleRate"></param>
    /// <param name="postTriggerSampleTime"></param>
    public TriggerBuffer(ISingleDataSource<T> input, TimeSpan time, double sampleRate, TimeSpan postTriggerSampleTime) : base(input, time, sampleRate)
    {
        PostTriggerSampleTime = postTriggerSampleTime;
    }

    /// <summary>
    /// If not already triggered, trigger the buffer to record samples for the selected post trigger sample time/count.
    /// </summary>
    public void Trigger()
    {
        if (!IsTriggered)
        {
            numberOfSamples = 0;
            IsTriggered = true;
        }
    }

    /// <inheritdoc/>
    protected override void Input_Invalidated(object? sender, IndexedInvalidateEventArgs args)
    {
        if (IsTriggered)
        {
            numberOfSamples++;
            if (numberOfSamples >= PostTriggerSampleCount)
            {
                IsTriggered = false;
                if (Log.CheckLogLevel(LogLevel.Trace))
                {
                    Log.Write(LogLevel.Trace, "Reached number of samples post trigger: {0}", numberOfSamples);
                }
                base.Input_Invalidated(sender, args);
            }
            else
            {
                _buffer?.Add(InputValue);
            }
        }
        else
        {
            _buffer?.Add(InputValue);
        }
    }
}

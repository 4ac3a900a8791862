/*
 * Keeps time-stamped values for a sliding retention window and hands out copies of them as
 * parallel timestamp and value arrays. Add appends a point at the end and drops points from the
 * front that are older than the newest timestamp minus the retention period. The readers return
 * arrays built under the same lock, so callers never iterate the live list. Every member locks one
 * private object, so adds and reads from different threads are serialized.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference
{
    public class CircularBufferTime<T>
    {
        /// <summary>
        /// Insertion order is the order kept, and pruning relies on the oldest points being at the
        /// front.
        /// </summary>
        private readonly LinkedList<DataPoint<T>> _buffer = new LinkedList<DataPoint<T>>();
        private readonly object _lock = new object();
        private readonly TimeSpan _retentionPeriod;

        public CircularBufferTime(TimeSpan retentionPeriod)
        {
            _retentionPeriod = retentionPeriod;
        }

        /// <summary>
        /// The cutoff comes from the timestamp just added, not from the clock. For example, with 10
        /// s retention, adding at t=25 gives a cutoff of 15, and front points with t&lt;15 are
        /// removed. Pruning stops at the first point that is not old, so an older point that sits
        /// behind a newer one stays.
        /// </summary>
        public void Add(double timestampSeconds, T value)
        {
            lock (_lock)
            {
                var dataPoint = new DataPoint<T>(timestampSeconds, value);
                _buffer.AddLast(dataPoint);

                // Remove old data points
                double cutoffTime = timestampSeconds - _retentionPeriod.TotalSeconds;
                while (_buffer.Count > 0 && _buffer.First.Value.TimestampSeconds < cutoffTime)
                {
                    _buffer.RemoveFirst();
                }
            }
        }

        /// <summary>
        /// Both bounds are inclusive. This is a linear scan over every point.
        /// </summary>
        public (double[] timestamps, T[] values) GetRange(double startTime, double endTime)
        {
            lock (_lock)
            {
                var timestamps = new List<double>();
                var values = new List<T>();

                foreach (var point in _buffer)
                {
                    if (point.TimestampSeconds >= startTime && point.TimestampSeconds <= endTime)
                    {
                        timestamps.Add(point.TimestampSeconds);
                        values.Add(point.Value);
                    }
                }

                return (timestamps.ToArray(), values.ToArray());
            }
        }

        /// <summary>
        /// The window is measured back from the newest stored timestamp. With a latest of 40 and a
        /// duration of 5, it returns points from 35 to 40. The nested lock inside GetRange is fine
        /// because C# locks are reentrant on the same thread.
        /// </summary>
        public (double[] timestamps, T[] values) GetLastSeconds(double durationSeconds)
        {
            lock (_lock)
            {
                if (_buffer.Count == 0)
                    return (Array.Empty<double>(), Array.Empty<T>());

                double latestTimestamp = _buffer.Last.Value.TimestampSeconds;
                double cutoffTime = latestTimestamp - durationSeconds;

                return GetRange(cutoffTime, latestTimestamp);
            }
        }

        /// <summary>
        /// Returns the whole buffer in insertion order. On an empty buffer it returns two
        /// zero-length arrays.
        /// </summary>
        public (double[] timestamps, T[] values) GetAll()
        {
            lock (_lock)
            {
                var timestamps = new double[_buffer.Count];
                var values = new T[_buffer.Count];
                int index = 0;

                foreach (var point in _buffer)
                {
                    timestamps[index] = point.TimestampSeconds;
                    values[index] = point.Value;
                    index++;
                }

                return (timestamps, values);
            }
        }

        /// <summary>
        /// Returns null when the buffer is empty, and the same holds for GetOldestTimestamp.
        /// </summary>
        public double? GetLatestTimestamp()
        {
            lock (_lock)
            {
                return _buffer.Count > 0 ? _buffer.Last.Value.TimestampSeconds : null;
            }
        }

        public double? GetOldestTimestamp()
        {
            lock (_lock)
            {
                return _buffer.Count > 0 ? _buffer.First.Value.TimestampSeconds : null;
            }
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _buffer.Count;
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _buffer.Clear();
            }
        }
    }
}

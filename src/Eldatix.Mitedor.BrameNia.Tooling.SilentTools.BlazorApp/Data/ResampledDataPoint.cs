/*
 * Holds one time-stamped sample of named double values. Values exposes them as a read-only view,
 * and they change only through SetValue. Each constructor gives the point its own dictionary: the
 * dictionary overload copies the given entries, and in the tuple overload a later duplicate name
 * overwrites an earlier one.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    public class ResampledDataPoint
    {
        public TimeSpan Timestamp { get; }
        private readonly Dictionary<string, double> _values;
        public IReadOnlyDictionary<string, double> Values => _values;
        public ResampledDataPoint(TimeSpan timestamp)
        {
            Timestamp = timestamp;
            _values = [];
        }
        public ResampledDataPoint(TimeSpan timestamp, Dictionary<string, double> initialValues)
        {
            Timestamp = timestamp;
            _values = new Dictionary<string, double>(initialValues);
        }
        public ResampledDataPoint(TimeSpan timestamp, params (string name, double value)[] values)
        {
            Timestamp = timestamp;
            _values = [];
            foreach (var (name, value) in values)
            {
                _values[name] = value;
            }
        }
        public double GetValue(string name)
        {
            // A missing name returns 0 rather than throwing; use TryGetValue to tell an absent
            // name from a stored zero.
            return _values.TryGetValue(name, out double value) ? value : default;
        }

        public void SetValue(string name, double value)
        {
            // Indexer assignment adds a new name or replaces an existing value.
            _values[name] = value;
        }
        public bool TryGetValue(string name, out double value)
        {
            return _values.TryGetValue(name, out value);
        }
    }
}

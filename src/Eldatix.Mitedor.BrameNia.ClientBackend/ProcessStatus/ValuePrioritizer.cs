/*
 * Keeps at most one prioritized value per ProcessStatusGroup and reports the values sharing the
 * highest priority. Each entry stores the time it was added, encoded with DateTime.ToBinary, in
 * its Index. That timestamp drives two rules: a new entry replaces an old one only if it has
 * higher priority or the old one has been shown past its minimum display time, and CheckOldValues
 * drops entries past both their timeout and their minimum display time. All dictionary reads and
 * writes happen under _lockObject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus
{
    class ValuePrioritizer<T>
    {
        /// <summary>
        /// By default, entries expire after 10 seconds and are protected from replacement or
        /// non-forced removal for 2 seconds.
        /// </summary>
        const int DEFAULT_TIMEOUT_MILLISECONDS = 10000;
        const int DEFAULT_DISPLAY_MILLISECONDS = 2000;

        readonly ConcurrentDictionary<ProcessStatusGroup, PriorityValue<T>> _values = new ConcurrentDictionary<ProcessStatusGroup, PriorityValue<T>>();

        readonly Object _lockObject = new Object();

        public ValuePrioritizer()
        {
            
        }

        public ValuePrioritizer(ProcessStatusGroup key, T value) 
        {
            // The initial entry gets priority 0 and a TimeSpan.MaxValue timeout, so CheckOldValues
            // never expires it. Its minimum display time is the 2-second default from the
            // four-argument overload.
            AddValue(key, value, 0, TimeSpan.MaxValue);
        }

        public Int32 MaxPriority { get; private set; }

        public void AddValue(ProcessStatusGroup key, T value)
        {
            AddValue(key, value, 0, TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT_MILLISECONDS), TimeSpan.FromMilliseconds(DEFAULT_DISPLAY_MILLISECONDS));
        }

        public void AddValue(ProcessStatusGroup key, T value, Int32 priority)
        {
            AddValue(key, value, priority, TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT_MILLISECONDS), TimeSpan.FromMilliseconds(DEFAULT_DISPLAY_MILLISECONDS));
        }

        public void AddValue(ProcessStatusGroup key, T value, Int32 priority, TimeSpan timeout)
        {
            AddValue(key, value, priority, timeout, TimeSpan.FromMilliseconds(DEFAULT_DISPLAY_MILLISECONDS));
        }

        public void AddValue(ProcessStatusGroup key, T value, Int32 priority, TimeSpan timeout, TimeSpan minimumDisplayTime)
        {
            AddValue(key, new PriorityValue<T>(DateTime.UtcNow.ToBinary(),value ,priority, timeout, minimumDisplayTime));
        }

        public void AddValue(ProcessStatusGroup key, PriorityValue<T> value)
        {
            lock (_lockObject)
            {
                if (_values.ContainsKey(key))
                {
                    PriorityValue<T> prioValue = _values[key];

                    // Example: an existing entry has priority 2, was added 1 second ago, and has a
                    // 2-second minimum. A priority 3 value replaces it, but a priority 2 value
                    // does not until more than 2 seconds have passed.
                    if (value.Priority > prioValue.Priority || (DateTime.UtcNow - DateTime.FromBinary(prioValue.Index)) > prioValue.MinimumDisplayTime)
                    {
                        _values[key] = value;
                    }
                }
                else
                {
                    _values.TryAdd(key, value);
                }

                // MaxPriority only grows here; only CheckOldValues can lower it.
                MaxPriority = Math.Max(MaxPriority, value.Priority);
            }
        }

        public void RemoveValues(ProcessStatusGroup key, Boolean force = false)
        {
            lock (_lockObject)
            {
                if (_values.ContainsKey(key))
                {
                    PriorityValue<T> prioVal = _values[key];
                    // Without force, an entry still inside its minimum display time stays.
                    if (force || (DateTime.UtcNow - DateTime.FromBinary(prioVal.Index)) > prioVal.MinimumDisplayTime)
                    {
                        _values.TryRemove(key, out _);
                    }
                }
            }
        }

        public void CheckOldValues()
        {
            lock (_lockObject)
            {

                MaxPriority = 0;

                // The keys are copied to a list so that entries can be removed during the loop.
                foreach (ProcessStatusGroup group in _values.Keys.ToList())
                {
                    PriorityValue<T> value = _values[group];
                    TimeSpan timeSinceValueAdded = DateTime.UtcNow - DateTime.FromBinary(value.Index);
                    // Both limits must be passed, so a minimum display time longer than the
                    // timeout keeps the entry longer.
                    if (timeSinceValueAdded > value.Timeout && timeSinceValueAdded > value.MinimumDisplayTime)
                    {
                        _values.TryRemove(group, out _);
                    }
                    else
                    {
                        MaxPriority = Math.Max(MaxPriority, value.Priority);
                    }
                }
            }
        }

        public IEnumerable<T> GetHighestPriorityValues()
        {
            // Because this is an iterator, it takes the lock at the first MoveNext and holds it
            // until enumeration ends or the enumerator is disposed, blocking the other methods
            // meanwhile.
            lock (_lockObject)
            {
                // There can be more than one value with the highest prio so return them all
                foreach (PriorityValue<T> value in _values.Values)
                {
                    if (value.Priority == MaxPriority)
                    {
                        yield return value.Value;
                    }
                }
            }
        }

        public IEnumerable<T> GetAllValues()
        {
            lock (_lockObject)
            {
                foreach (PriorityValue<T> value in _values.Values)
                {
                    yield return value.Value;
                }
            }
        }
    }

}

/*
 * Wraps a ConcurrentDictionary so that every write goes through one lock, and raises
 * CollectionChanged only after that lock is released. Reads go straight to the inner dictionary
 * without locking. Because handlers run outside the lock, they do not block other writers, but
 * events from different threads may arrive in another order than the writes.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Eldatix.Mitedor.Common.Collections;

/// <summary>
/// A thread safe dictionary that raises CollectionChanged when entries are added, replaced, removed or cleared.
/// The changed items of the event are KeyValuePair&lt;TKey, TValue&gt;.
/// </summary>
public class ObservableConcurrentDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, INotifyCollectionChanged
    where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, TValue> _dictionary = new();
    /// <summary>
    /// Makes the indexer's Add-or-Replace decision and the write it describes atomic with respect
    /// to other writers.
    /// </summary>
    private readonly object _writeLock = new();

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public int Count => _dictionary.Count;

    public ICollection<TKey> Keys => _dictionary.Keys;

    public ICollection<TValue> Values => _dictionary.Values;

    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;

    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;

    public TValue this[TKey key]
    {
        get => _dictionary[key];
        set
        {
            NotifyCollectionChangedEventArgs args;
            lock (_writeLock)
            {
                var newItem = new KeyValuePair<TKey, TValue>(key, value);
                // Example: setting key 1 to "b" while it holds "a" raises Replace with new (1,
                // "b") and old (1, "a"); if the key is absent, the event is Add.
                args = _dictionary.TryGetValue(key, out var oldValue)
                    ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, new KeyValuePair<TKey, TValue>(key, oldValue))
                    : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem);
                _dictionary[key] = value;
            }

            CollectionChanged?.Invoke(this, args);
        }
    }

    public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value!);

    public bool TryAdd(TKey key, TValue value)
    {
        lock (_writeLock)
        {
            // A key that is already present leaves the value unchanged and raises no event.
            if (!_dictionary.TryAdd(key, value))
            {
                return false;
            }
        }

        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        return true;
    }

    public bool TryRemove(TKey key, out TValue value)
    {
        lock (_writeLock)
        {
            // A missing key raises no event and leaves value at its default.
            if (!_dictionary.TryRemove(key, out value!))
            {
                return false;
            }
        }

        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, value)));
        return true;
    }

    public void Clear()
    {
        lock (_writeLock)
        {
            _dictionary.Clear();
        }

        // Reset is raised even when the dictionary was already empty.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// The ConcurrentDictionary enumerator is not a snapshot and may show writes made while it
    /// runs.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

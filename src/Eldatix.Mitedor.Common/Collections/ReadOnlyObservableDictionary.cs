/*
 * Exposes an ObservableConcurrentDictionary read only: each member forwards to it, and its
 * CollectionChanged events are raised again with this view as the sender.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Eldatix.Mitedor.Common.Collections;

/// <summary>
/// A read only view of an ObservableConcurrentDictionary that passes on its CollectionChanged events.
/// </summary>
public class ReadOnlyObservableDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, INotifyCollectionChanged
    where TKey : notnull
{
    private readonly ObservableConcurrentDictionary<TKey, TValue> _dictionary;

    public ReadOnlyObservableDictionary(ObservableConcurrentDictionary<TKey, TValue> dictionary)
    {
        _dictionary = dictionary;
        // The lambda captures this view, so the wrapped dictionary keeps the view alive for as
        // long as it lives; nothing unsubscribes.
        _dictionary.CollectionChanged += (_, e) => CollectionChanged?.Invoke(this, e);
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public int Count => _dictionary.Count;

    public IEnumerable<TKey> Keys => _dictionary.Keys;

    public IEnumerable<TValue> Values => _dictionary.Values;

    public TValue this[TKey key] => _dictionary[key];

    public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/*
 * Keeps the most recent items in a ring over a fixed array. Add and AddRange write at _nextIndex
 * and wrap to slot 0 at the end of the array. Once the list is full, they dispose any IDisposable
 * item they overwrite. Readers turn a relative index into a slot through GetRelativeIndex, where
 * relative index 0 is the oldest stored item and Count - 1 the newest, and every method that
 * returns items takes the SynchronizationObject lock. Resizing through Size keeps the newest
 * items, and after Dispose Size reads 0, so later adds do nothing.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Collections;

/// <summary>
/// This is a simple, easy-to-use circular buffer
/// 
/// Usage:
/// to add a value to the array, pass in the new value
/// cb.Add(5)
/// cb.Add(6)
/// cb.Add(7)
/// </summary>
public class FixedSizeList<T> : IEnumerable<T>, IDisposable
{
    public bool IsDisposed { get; private set; }
    public int Count { get; private set; }
    private T[] _items;
    /// <summary>
    /// _lastIndex is the slot of the newest item, and _nextIndex the slot the next add writes; once
    /// the list is full, _nextIndex is also the slot of the oldest item.
    /// </summary>
    private int _lastIndex;
    private int _nextIndex;
    public object SynchronizationObject = new object();
    /// <summary>
    /// Set by SetRelativeIndexFunction each time Size is set, and by the array constructor.
    /// </summary>
    private Func<int, int> GetRelativeIndex;

    public FixedSizeList(int maxSize = 1)
    {
        Size = maxSize;
        _items = new T[maxSize];
    }
    /// <summary>
    /// Uses the given array itself as a full list, with slot 0 as the oldest item and the last slot
    /// as the newest; _nextIndex stays 0, so the first Add overwrites and disposes slot 0.
    /// </summary>
    public FixedSizeList(T[] inputArray)
    {
        SetRelativeIndexFunction(inputArray.Length);
        _items = inputArray;
        Count = inputArray.Length;
        _lastIndex = Count - 1;
    }

    /// <summary>
    /// This adds an item to the FixedSizeList
    /// </summary>
    public void Add(T item)
    {
        lock (SynchronizationObject)
        {
            // A zero-length or dropped array makes the call do nothing.
            if (Size > 0)
            {
                // Only a full list replaces a live item, and that item is disposed first if it
                // implements IDisposable.
                if (Count == Size)
                    (_items[_nextIndex] as IDisposable)?.Dispose();
                _items[_nextIndex] = item;
                _lastIndex = _nextIndex;
                if (++_nextIndex == _items.Length)
                    _nextIndex = 0;

                // Count grows by one per add until it reaches the array length, then stays there.
                Count = System.Math.Min(Count + 1, _items.Length);
            }
        }
    }
    /// <summary>
    /// Add a list of items
    /// </summary>
    public void AddRange(T[] items)
    {
        lock (SynchronizationObject)
        {
            if (Size > 0)
            {
                // Same steps as Add for each item, all under one lock, so with 5 items and 3 slots
                // only the last 3 remain and the 2 overwritten ones are disposed.
                foreach (var item in items)
                {
                    if (Count == Size)
                        (_items[_nextIndex] as IDisposable)?.Dispose();
                    _items[_nextIndex] = item;
                    _lastIndex = _nextIndex;
                    if (++_nextIndex == _items.Length)
                        _nextIndex = 0;

                    Count = System.Math.Min(Count + 1, _items.Length);
                }
            }
        }
    }
    /// <summary>
    /// Decides how to calculate a relative index based on whether the maximum number in the 
    /// array is a power of two.  This is determined when the array is constructed
    /// and is changed if the size is changed
    /// </summary>
    private void SetRelativeIndexFunction(int number)
    {
        // For a power-of-two length, a bit mask gives the same wrapped slot as a modulo.
        if (Calculations.IsPowerOfTwo((ulong)number))
            GetRelativeIndex = GetRelativeIndexPowerOfTwo;
        else
            GetRelativeIndex = GetRelativeIndexRegular;
    }
    /// <summary>
    /// This method is used when the size of the array is not a power of two.
    /// </summary>
    private int GetRelativeIndexRegular(int index)
    {
        // Before the list first fills, items sit in slots 0 to Count - 1 in insertion order, so
        // the relative index is the slot.
        if (Count < _items.Length)
            return index;
        // Once full, the oldest item is at _nextIndex; e.g. 3 slots holding [8, 6, 7] with
        // _nextIndex 1 map relative index 2 to (1 + 2) % 3 = 0, the newest item 8.
        return (_nextIndex + index) % Size;
    }
    /// <summary>
    /// This method only works when the size of the array is a power of 2
    /// </summary>
    private int GetRelativeIndexPowerOfTwo(int index)
    {
        if (Count < _items.Length)
            return index;
        // x & (Length - 1) equals x % Length for a power-of-two length, e.g. (3 + 2) & 3 = 1 with
        // 4 slots.
        return (_nextIndex + index) & (_items.Length - 1);
    }
    public bool IsFull
    {
        get { return Count == Size; }
    }
    public int Size
    {
        get { return _items?.Length ?? 0; }
        set
        {
            if (_items == null)
                _items = new T[value];
            else if (_items.Length != value)
            {
                // GetAllAscending yields newest first, and writing backwards from slot newCount -
                // 1 keeps the newest min(Count, value) items with the oldest of them in slot 0.
                using var iterator = GetAllAscending().GetEnumerator();

                int i = System.Math.Min(Count, value);
                int newCount = i;
                var tempItems = new T[value];
                while (i > 0 && iterator.MoveNext())
                {
                    tempItems[--i] = iterator.Current;
                }
                // Whatever is left are the oldest items that no longer fit, and they are disposed.
                while (iterator.MoveNext())
                    (iterator.Current as IDisposable)?.Dispose();

                Count = newCount;
                _items = tempItems;
                // E.g. shrinking the full list [8, 6, 7] (newest 8) to 2 slots gives [7, 8], Count
                // 2, _lastIndex 1 and _nextIndex 2, which wraps to 0 below.
                _lastIndex = System.Math.Max(Count - 1, 0);
                if (Count > 0)
                    _nextIndex = _lastIndex + 1;
                else
                    _nextIndex = 0;
                if(_nextIndex == _items.Length)
                    _nextIndex= 0;

            }
            // Runs even when the length is unchanged, so GetRelativeIndex always matches the
            // current length.
            SetRelativeIndexFunction(value);
        }
    }

    public IEnumerable<T> GetAll()
    {
        lock (SynchronizationObject)
        {
            // Array order, not age order, once the list has wrapped.
            for (int i = 0; i < Count; ++i)
                yield return _items[i];
        }
    }
    public IEnumerable<T> GetAllDecending()
    {
        lock (SynchronizationObject)
        {
            // Relative index 0 upward, so the oldest item comes first; the lock is held until the
            // enumeration ends or is disposed.
            for (int i = 0; i < Count; ++i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllDecending(int numberOfItems)
    {
        lock (SynchronizationObject)
        {
            for (int i = 0; i < System.Math.Min(numberOfItems, Count); ++i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllAscending()
    {
        lock (SynchronizationObject)
        {
            for (int i = Count - 1; i >= 0; --i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllAscending(int numberOfItems)
    {
        lock (SynchronizationObject)
        {
            // Yields the oldest numberOfItems items, the newest of them first.
            for (int i = System.Math.Min(numberOfItems, Count) - 1; i >= 0; --i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public T First
    {
        get
        {
            lock (SynchronizationObject)
            {
                // Returns the oldest item, which is slot 0 while not full or when the newest sits
                // in the last slot, and otherwise the slot after the newest.
                if (Count < _items.Length || _lastIndex == Count - 1)
                    return _items[0];
                return _items[_lastIndex + 1];
            }
        }
    }
    public T Last
    {
        get { lock (SynchronizationObject) return _items[_lastIndex]; }
    }
    public T this[int i]
    {
        get
        {
            // i is relative: 0 is the oldest item and Count - 1 the newest.
            lock (SynchronizationObject)
                return _items[GetRelativeIndex(i)];
        }
    }
    /// <summary>
    /// Allows accesss of the internal arrangement of the buffer, rather than 
    /// going in order
    /// </summary>
    public T GetFromAbsoluteIndex(int index)
    {
        lock (SynchronizationObject)
        {
            return _items[index];
        }
    }

    #region IEnumerable<T> Members

    public IEnumerator<T> GetEnumerator()
    {
        return GetAllDecending().GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    public void Clear()
    {
        lock (SynchronizationObject)
        {
            // Disposes every slot of the array, counted or not, and leaves the references in
            // place.
            foreach (var item in _items)
                (item as IDisposable)?.Dispose();

            _lastIndex = 0;
            _nextIndex = 0;
            Count = 0;
        }
    }
    public void Dispose()
    {
        IsDisposed = true;
        // Clear has to run before the array is dropped so the stored items get disposed.
        Clear();
        _items = null;
    }
    public T[] ToArray()
    {
        lock (SynchronizationObject)
        {
            var retVal = new T[Count];

            for (int i = 0; i < Count; i++)
            {
                retVal[i] = _items[GetRelativeIndex(i)];
            }

            return retVal;
        }
    }
}

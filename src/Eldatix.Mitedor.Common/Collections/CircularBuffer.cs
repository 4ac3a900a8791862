using Eldatix.Mitedor.Common.Math;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.Collections;

/// <summary>
/// This is a simple, easy-to-use circular buffer
/// 
/// Usage:
/// to add a value to the array, pass in the new value.It returns the oldest value
/// cb.Add(5)
/// cb.Add(6)
/// cb.Add(7)
/// </summary>
[Obsolete("This class is not ready for use, and should not be used in production code.  Use FixedSizeList for now.")]
public class CircularBuffer<T> : IEnumerable<T> where T : struct
{
    public int Count { get; private set; }
    private T[] _items;
    private int _lastIndex;
    private int _nextIndex;
    private object _mutex = new object();
    private Func<int, int> GetRelativeIndex;

    public CircularBuffer(int maxSize = 1)
    {
        SetRelativeIndexFunction(maxSize);
        Size = maxSize;
        _items = new T[maxSize];
    }
    public CircularBuffer(T[] inputArray)
    {
        SetRelativeIndexFunction(inputArray.Length);
        Size = inputArray.Length;
        _items = inputArray;
        Count = inputArray.Length;
        _lastIndex = Count - 1;
    }

    /// <summary>
    /// This adds an item to the CircularBuffer
    /// </summary>
    /// <returns>Whatever item is being overwritten</returns>
    public T? Add(T item)
    {
        T? returnItem = null;
        lock (_mutex)
        {
            if (Size > 0)
            {
                if (Count == Size)
                    returnItem = _items[_nextIndex];
                _items[_nextIndex] = item;
                _lastIndex = _nextIndex;
                if (++_nextIndex == _items.Length)
                    _nextIndex = 0;

                Count = System.Math.Min(Count + 1, _items.Length);
            }
        }
        return returnItem;
    }
    /// <summary>
    /// Add a list of items
    /// </summary>
    /// <returns>Any items that were overwritten</returns>
    public T[] AddRange(T[] items)
    {
        var returnItems = new List<T>();
        lock (_mutex)
        {
            if (Size > 0)
            {
                foreach (var item in items)
                {
                    if (Count == Size)
                        returnItems.Add(_items[_nextIndex]);
                    _items[_nextIndex] = item;
                    _lastIndex = _nextIndex;
                    if (++_nextIndex == _items.Length)
                        _nextIndex = 0;

                    Count = System.Math.Min(Count + 1, _items.Length);
                }
            }
        }
        return returnItems.ToArray();
    }
    /// <summary>
    /// Decides how to calculate a relative index based on whether the maximum number in the 
    /// array is a power of two.  This is determined when the array is constructed
    /// and is changed if the size is changed
    /// </summary>
    private void SetRelativeIndexFunction(int number)
    {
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
        if (Count < _items.Length)
            return index;
        return (_nextIndex + index) % Size;
    }
    /// <summary>
    /// This method only works when the size of the array is a power of 2
    /// </summary>
    private int GetRelativeIndexPowerOfTwo(int index)
    {
        if (Count < _items.Length)
            return index;
        return (_nextIndex + index) & (_items.Length - 1);
    }
    public bool IsFull
    {
        get { return Count == Size; }
    }
    public int Size { get; private set; }

    public IEnumerable<T> GetAll()
    {
        lock (_mutex)
        {
            for (int i = 0; i < Count; ++i)
                yield return _items[i];
        }
    }
    public IEnumerable<T> GetAllDecending()
    {
        lock (_mutex)
        {
            for (int i = 0; i < Count; ++i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllDecending(int numberOfItems)
    {
        lock (_mutex)
        {
            for (int i = 0; i < System.Math.Min(numberOfItems, Count); ++i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllAscending()
    {
        lock (_mutex)
        {
            for (int i = Count - 1; i >= 0; --i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public IEnumerable<T> GetAllAscending(int numberOfItems)
    {
        lock (_mutex)
        {
            for (int i = System.Math.Min(numberOfItems, Count) - 1; i >= 0; --i)
                yield return _items[GetRelativeIndex(i)];
        }
    }
    public T First
    {
        get
        {
            lock (_mutex)
            {
                if (Count < _items.Length || _lastIndex == Count - 1)
                    return _items[0];
                return _items[_lastIndex + 1];
            }
        }
    }
    public T Last
    {
        get { lock (_mutex) return _items[_lastIndex]; }
    }
    public T this[int i]
    {
        get
        {
            lock (_mutex)
                return _items[GetRelativeIndex(i)];
        }
    }
    /// <summary>
    /// Allows accesss of the internal arrangement of the buffer, rather than 
    /// going in order
    /// </summary>
    public T GetFromAbsoluteIndex(int index)
    {
        lock (_mutex)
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

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    public void Clear()
    {
        lock (_mutex)
        {
            for (int i = 0; i < Count; ++i)
            {
                _items[i] = default;
            }

            _lastIndex = 0;
            _nextIndex = 0;
            Count = 0;
        }
    }

    public T[] ToArray()
    {
        lock (_mutex)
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

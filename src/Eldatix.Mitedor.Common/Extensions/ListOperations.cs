/*
 * Binary search over a list assumed sorted, casting each element to IComparable<TKey> and
 * returning a position rather than a found flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.Extensions;

public static class ListOperations
{
    /// <summary>
    /// Assumes list is sorted else binary search might fail.
    /// </summary>
    public static int BinarySearch<T, TKey>(this IList<T> list, TKey comparer)
    {
        if (list.Count > 0)
        {
            // If the first element is already greater than the key, the search returns 0 at once.
            if (list.First() as IComparable<TKey> is var keyComparable && keyComparable.CompareTo(comparer) > 0)
            {
                return 0;
            }

            var minIndex = 0;
            var maxIndex = list.Count;

            while (minIndex < maxIndex)
            {
                var currentIndex = minIndex + (maxIndex - minIndex) / 2;
                var currentComparer = list[currentIndex] as IComparable<TKey>;

                var compareResult = currentComparer.CompareTo(comparer);
                if (compareResult < 0)
                {
                    minIndex = currentIndex + 1;
                }
                else if (compareResult > 0)
                {
                    maxIndex = currentIndex;
                }
                else
                {
                    return currentIndex;
                }
            }

            // Without an exact match, minIndex is the first element greater than the key: for
            // [10,20,30] and key 25 this gives 2. A key above every element ends at minIndex 3,
            // equal to Count, and falls through to 0.
            if (minIndex == maxIndex && minIndex < list.Count)
            {
                return minIndex;
            }
        }

        //No match found. Return zero.
        return 0;
    }
}

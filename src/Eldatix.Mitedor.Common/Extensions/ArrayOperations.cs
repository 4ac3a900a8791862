/*
 * Generic extension helpers that slice, join, fill, compare and co-sort arrays by index. Concat
 * and SubArray build new arrays, while Populate and the two sort methods change their arguments in
 * place. GetDifferences walks two arrays side by side and groups runs of changed positions into
 * IndexedSubArray records, each holding a start index and the new values.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.Extensions;

public static class ArrayOperations
{
    public static T[] SubArray<T>(this T[] array, int index, int length)
    {
        // When the requested length equals the whole array's length, the source array itself is
        // returned rather than a copy, so writes to the result also change the source.
        if (array.Length == length)
        {
            return array;
        }

        var subArray = new T[length];
        System.Array.Copy(array, index, subArray, 0, length);

        return subArray;
    }

    public static T[] Concat<T>(this T[] left, T[] right)
    {
        var result = new T[left.Length + right.Length];
        System.Array.Copy(left, 0, result, 0, left.Length);
        System.Array.Copy(right, 0, result, left.Length, right.Length);

        return result;
    }

    /// <summary>
    /// Each call allocates a new array one element longer and copies everything, so appending in a
    /// loop costs time quadratic in the final length.
    /// </summary>
    public static T[] Concat<T>(this T[] array , T item)
    {
        var result = new T[array.Length + 1];
        System.Array.Copy(array, 0, result, 0, array.Length);
        result[result.Length - 1] = item;

        return result;
    }

    public static void Populate<T>(this T[] array, T value)
    {
        for (var i = 0; i < array.Length; i++)
        {
            array[i] = value;
        }
    }

    /// <summary>
    /// Loops over compareArray's length and reads baseArray at the same positions, so baseArray
    /// must be at least as long. Example: base [1,2,3,4,5] and compare [1,9,9,4,7] give {Index 1,
    /// [9,9]}, closed when position 3 matches again, and {Index 4, [7]}, added by the check after
    /// the loop.
    /// </summary>
    public static List<IndexedSubArray<T>> GetDifferences<T>(this T[] baseArray, T[] compareArray)
    {
        var differences = new List<IndexedSubArray<T>>();
        var bufferSubArray = new List<T>();

        uint index = 0;
        var wasLastEqual = true;// If this is the first one false, an empty IndexedSubArray will be added to the beginning

        for (uint i = 0; i < compareArray.Length; i++)
        {
            if (!Equals(baseArray[i], compareArray[i]))
            {
                if (wasLastEqual)
                {
                    index = i;//Save index of first diff
                    wasLastEqual = false;
                }
                bufferSubArray.Add(compareArray[i]);
            }
            else if (!wasLastEqual)//We are not equal, but last time we were. Add subarray and reset buffer
            {
                differences.Add(new IndexedSubArray<T>
                {
                    Index = index,
                    SubArray = bufferSubArray.ToArray()
                });
                // ToArray above copied the buffered values, so clearing the buffer for reuse does
                // not empty the run already recorded.
                bufferSubArray.Clear();
                wasLastEqual = true;
            }//No else. Don't add to sub array
        }

        if (!wasLastEqual)//Add last time if last item was different
        {
            differences.Add(new IndexedSubArray<T>
            {
                Index = index,
                SubArray = bufferSubArray.ToArray()
            });
        }//Else do nothing

        return differences;
    }

    /// <summary>
    /// Exchange sort that swaps a later element into position i whenever its key is larger, so
    /// after pass i the largest remaining key sits at i. Keys and items move together, basedOnArray
    /// is reordered too, and arrayForSorting must be at least as long.
    /// </summary>
    public static void SortBasedOnArrayDescending<T>(this T[] arrayForSorting, double[] basedOnArray)
    {
        for (var i = 0; i < basedOnArray.Length; i++)
        {
            for (var j = i + 1; j < basedOnArray.Length; j++)
            {
                if (basedOnArray[i] < basedOnArray[j])
                {
                    var swappedValue = basedOnArray[i];
                    basedOnArray[i] = basedOnArray[j];
                    basedOnArray[j] = swappedValue;

                    var swappedItem = arrayForSorting[i];
                    arrayForSorting[i] = arrayForSorting[j];
                    arrayForSorting[j] = swappedItem;
                }
            }
        }
    }

    /// <summary>
    /// Same exchange sort with the comparison reversed, so the smallest keys end up first.
    /// </summary>
    public static void SortBasedOnArrayAscending<T>(this T[] arrayForSorting, double[] basedOnArray)
    {
        for (var i = 0; i < basedOnArray.Length; i++)
        {
            for (var j = i + 1; j < basedOnArray.Length; j++)
            {
                if (basedOnArray[i] > basedOnArray[j])
                {
                    var swappedValue = basedOnArray[i];
                    basedOnArray[i] = basedOnArray[j];
                    basedOnArray[j] = swappedValue;

                    var swappedItem = arrayForSorting[i];
                    arrayForSorting[i] = arrayForSorting[j];
                    arrayForSorting[j] = swappedItem;
                }
            }
        }
    }
}

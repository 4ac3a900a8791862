/*
 * Two fixed-size views over a window of an existing list, each storing the list, a start offset
 * and a count and mapping window index i to list index offset + i, so nothing is copied.
 * ListSegment passes writes through to the list; ReadOnlyListSegment only reads.
 */
using System.Collections;

namespace TORRELIO.Common;

/// <summary>
/// A writable view of a range of a list: reads and writes go to the underlying list.
/// </summary>
public class ListSegment<T> : IList<T>
{
	private readonly IList<T> list;
	private readonly int offset;

	public ListSegment(IList<T> list, int offset, int count)
	{
		ArgumentNullException.ThrowIfNull(list);

		// The window must fit inside the list: with 10 elements, offset 8 and count 2 covers
		// elements 8 and 9, while count 3 throws; offset 10 with count 0 gives an empty segment.
		if (offset < 0 || count < 0 || offset + count > list.Count)
			throw new ArgumentOutOfRangeException(nameof(offset), $"The segment [{offset}, {offset + count}) is outside the list of {list.Count} elements.");

		this.list = list;
		this.offset = offset;
		Count = count;
	}

	public int Count { get; }

	/// <summary>
	/// Taken from the underlying list, so it can be false although every size-changing member below
	/// throws.
	/// </summary>
	public bool IsReadOnly => list.IsReadOnly;

	public T this[int index]
	{
		// For offset 4, index 0 maps to list element 4; CheckIndex throws for index Count or above
		// even when the list itself is longer.
		get => list[offset + CheckIndex(index)];
		set => list[offset + CheckIndex(index)] = value;
	}

	private int CheckIndex(int index)
	{
		if (index < 0 || index >= Count)
			throw new ArgumentOutOfRangeException(nameof(index));

		return index;
	}

	public int IndexOf(T item)
	{
		for (var i = 0; i < Count; i++)
		{
			if (EqualityComparer<T>.Default.Equals(list[offset + i], item))
				return i;
		}

		return -1;
	}

	public bool Contains(T item) => IndexOf(item) >= 0;

	public void CopyTo(T[] array, int arrayIndex)
	{
		for (var i = 0; i < Count; i++)
			array[arrayIndex + i] = list[offset + i];
	}

	public IEnumerator<T> GetEnumerator()
	{
		// Each step reads the list afresh, so values written during enumeration are seen.
		for (var i = 0; i < Count; i++)
			yield return list[offset + i];
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	public void Add(T item) => throw new NotSupportedException("A list segment has a fixed size.");

	public void Insert(int index, T item) => throw new NotSupportedException("A list segment has a fixed size.");

	public bool Remove(T item) => throw new NotSupportedException("A list segment has a fixed size.");

	public void RemoveAt(int index) => throw new NotSupportedException("A list segment has a fixed size.");

	public void Clear() => throw new NotSupportedException("A list segment has a fixed size.");
}

/// <summary>
/// A read-only view of a range of a list.
/// </summary>
public class ReadOnlyListSegment<T> : IReadOnlyList<T>
{
	private readonly IReadOnlyList<T> list;
	private readonly int offset;

	public ReadOnlyListSegment(IReadOnlyList<T> list, int offset, int count)
	{
		ArgumentNullException.ThrowIfNull(list);

		if (offset < 0 || count < 0 || offset + count > list.Count)
			throw new ArgumentOutOfRangeException(nameof(offset), $"The segment [{offset}, {offset + count}) is outside the list of {list.Count} elements.");

		this.list = list;
		this.offset = offset;
		Count = count;
	}

	public int Count { get; }

	public T this[int index]
	{
		get
		{
			if (index < 0 || index >= Count)
				throw new ArgumentOutOfRangeException(nameof(index));

			return list[offset + index];
		}
	}

	public IEnumerator<T> GetEnumerator()
	{
		for (var i = 0; i < Count; i++)
			yield return list[offset + i];
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

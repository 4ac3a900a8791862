namespace Eldatix.Mitedor.Common;

/// <summary>
/// A part of an array and the index in the whole array where it starts.
/// </summary>
/// <typeparam name="T">The type of the elements.</typeparam>
public class IndexedSubArray<T>
{
    /// <summary>
    /// Gets or sets the index of the first element in the whole array.
    /// </summary>
    public uint Index { get; set; }

    /// <summary>
    /// Gets or sets the elements.
    /// </summary>
    public T[] SubArray { get; set; }
}

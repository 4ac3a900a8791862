namespace Eldatix.Mitedor.Common;

/// <summary>
/// A value together with its index (usually a timestamp).
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public class LongIndexedValue<T>
{
    /// <summary>
    /// Gets or sets the index.
    /// </summary>
    public long Index { get; set; }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public T Value { get; set; }

    /// <summary>
    /// Creates a value with index 0 and the default value.
    /// </summary>
    public LongIndexedValue()
    {
    }

    /// <summary>
    /// Creates a value with an index.
    /// </summary>
    public LongIndexedValue(long index, T value)
    {
        Index = index;
        Value = value;
    }
}

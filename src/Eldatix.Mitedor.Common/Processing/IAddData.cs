namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Something that new values can be pushed into.
/// </summary>
/// <typeparam name="T">The type of the values.</typeparam>
public interface IAddData<T>
{
    /// <summary>
    /// Adds a value and invalidates with the current time as index.
    /// </summary>
    void AddData(T data);

    /// <summary>
    /// Adds a value; invalidates only when <paramref name="triggerInvalidate"/> is true.
    /// </summary>
    void AddData(T data, bool triggerInvalidate);

    /// <summary>
    /// Adds a value with an index; invalidates only when <paramref name="triggerInvalidate"/> is true.
    /// </summary>
    void AddData(T data, long? index, bool triggerInvalidate = true);
}

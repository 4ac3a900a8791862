namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A data source that forwards the output and events of another data source.
/// Processing units subscribe to the original source directly.
/// </summary>
public interface IDataSourceProxy
{
    /// <summary>
    /// Gets the data source that this proxy forwards.
    /// </summary>
    ISingleDataSource OriginalSource { get; }
}

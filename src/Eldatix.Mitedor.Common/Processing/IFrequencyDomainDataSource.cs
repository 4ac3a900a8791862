namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// A spectrum: the frequencies of the bins and their values.
/// </summary>
public interface IFrequencyDomainDataSource
{
    /// <summary>
    /// Gets the frequency of each bin.
    /// </summary>
    ISingleDataSource<double[]> Frequencies { get; }

    /// <summary>
    /// Gets the value of each bin.
    /// </summary>
    ISingleDataSource<double[]> Values { get; }
}

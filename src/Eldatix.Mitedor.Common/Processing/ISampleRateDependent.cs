namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Marks a processing unit whose result depends on the sample rate of its input.
/// </summary>
public interface ISampleRateDependent
{
}

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Marks a data source whose value does not change; processing units waiting for all inputs do not wait for it.
/// </summary>
public interface IConstant
{
}

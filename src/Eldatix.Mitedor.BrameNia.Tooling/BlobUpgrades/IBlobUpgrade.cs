using Eldatix.Mitedor.BrameNia.Electronics;

namespace Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades;

/// <summary>
/// Marks the class that holds the blob upgrade steps of one sensor module type: static methods
/// UpgradeTo2 … UpgradeTo4(BlobContainer), found by <see cref="ToolBlobUpgrade"/>.
/// </summary>
/// <typeparam name="TSensorModuleType">The sensor module type whose blob the steps upgrade.</typeparam>
public interface IBlobUpgrade<TSensorModuleType> where TSensorModuleType : ISensorModuleType
{
}

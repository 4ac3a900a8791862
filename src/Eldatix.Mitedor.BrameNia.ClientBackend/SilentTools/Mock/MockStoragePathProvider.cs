/*
 * Supplies storage paths rooted at a caller-given folder, with TempPath built by GetFolderPath
 * from that folder and "tmp".
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;

public class MockStoragePathProvider(string basePath) : StoragePathProviderBase
{
    public override string BasePath { get; } = basePath;
    public override string TempPath => GetFolderPath(BasePath, "tmp");
}
